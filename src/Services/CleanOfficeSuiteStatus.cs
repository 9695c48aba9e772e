/*
 * Immutable record of Clean Office and Clean Sheet availability, versions and license label.
 */
namespace PribeTro.Windows.Services;

public sealed record CleanOfficeSuiteStatus(
    bool CleanOfficeAvailable,
    string CleanOfficeVersion,
    bool CleanSheetAvailable,
    string CleanSheetVersion,
    string LicenseModeLabel);
