/*
 * Immutable record carrying one alert's text, timing, priority and due value.
 */
namespace Zalveno;

internal sealed record AlertItem(string Text, string When, string Priority, long Due);
