/*
 * Immutable records describe monitored printers, monitoring settings with their defaults, and each
 * printer's latest status with its failure count and mail state.
 */
namespace InfraPilot;

sealed record PrinterTarget(string Id, string Host, string Name, string Group, string Community, string To = "");
sealed record PrinterOptions(bool Enabled = false, int Minutes = 15, int Warning = 10, int Critical = 5, PrinterTarget[]? Devices = null, PrinterMailOptions? Mail = null);
sealed record PrinterStatus(string State, PrinterReading? Reading, DateTime At, int Failures, string MailState);
