/*
 * Result categories for a PIN check, from Ok to a generic error.
 */
namespace Caldania.DigitalSignature
{
    public enum PINStatus
    {
        Ok,
        Errato,
        NonValido,
        Bloccato,
        ErroreGenerico
    }
}
