namespace Ludoteca.Cashier;

/// <summary>
/// A combo-box item that carries a value and shows its text.
/// </summary>
public sealed record Choice<T>(T Value, string Text)
{
    public override string ToString() => Text;
}
