/*
 * Carries a read's outcome and, when Found, its decoded value.
 */
namespace EvdaVo.HydraTION.Secrets;

public readonly record struct SecretRead(SecretReadStatus Status, string? Value)
{
    // The value stays out of the text form so a logged result never carries the secret.
    public override string ToString() => $"SecretRead({Status})";
}
