/*
 * Declares the option sets shared by the recorder: capture source, audio mode, quality presets,
 * recording lifecycle states, theme and interface language.
 */
namespace MultiRecord.Models;

public enum CaptureKind { Window, Region, BrowserTab }
public enum AudioMode { None, System, Microphone, Both }
public enum Quality { Low, Medium, High, Original, Qhd30, Qhd60, Uhd30, Uhd60 }
public enum RecordingState { Ready, Starting, Recording, Paused, Stopping, Stopped, Failed }
public enum ThemeMode { System, Light, Dark }
public enum AppLanguage { Spanish, English, Portuguese, French, Italian, ChineseSimplified }
