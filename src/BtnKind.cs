namespace Zalveno;

/// <summary>
/// The kinds of button.
/// </summary>
enum BtnKind { Primary, Ghost, Plain, Danger }
