/*
 * Immutable record pairing an AppLanguage value with two strings, Name and NativeName, compared by
 * value.
 */
using MultiRecord.Models;

namespace MultiRecord.Services;

public sealed record LanguageOption(AppLanguage Value, string Name, string NativeName);
