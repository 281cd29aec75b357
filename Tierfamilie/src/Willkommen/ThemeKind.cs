/*
 * Lists the three theme variants: light, dark and high contrast.
 */
namespace Tierfamilie.Willkommen;

public enum ThemeKind { Light, Dark, HighContrast }
