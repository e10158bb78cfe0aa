/*
 * Holds the built-in public key text used for release signing.
 */
namespace JalsaRio.Shared;

public static class ClassroomReleaseKey
{
    public const string DefaultPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAElOVy5b+Y9jZH/23e0FST9UNa/bhXZEsn4+sBw1FhgSxFwRTysNhBlXTKlmpfzmKizStQ7MurW1Fh2v76gE4Kpg==";
}
