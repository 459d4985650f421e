namespace ZenroBex;

/// <summary>
/// Wyjatek o znanym typie z jasnym komunikatem dla gracza + podpowiedzia co zrobic.
/// </summary>
public class UpdateException : Exception
{
    /// <summary>
    /// Shown under the message. If it is null or blank, a generic retry prompt is shown instead.
    /// </summary>
    public string? Hint { get; }

    public UpdateException(string message, string? hint = null, Exception? inner = null)
        : base(message, inner)
    {
        Hint = hint;
    }
}
