/*
 * Fixed channel settings read by ReleasePackage. They are the HTTPS origin that update paths
 * resolve against and the RSA public key, in .NET XML form, that must verify the manifest
 * signature.
 */
namespace CruiseUpdate {
    internal static class UpdateChannel {
        internal const string Origin = "https://updates.example/";
        internal const string PublicKey = "<RSAKeyValue><Modulus>y1Eonx0syP3ow+rm1S74sBjenVVNqfxJmoVLkVL5Z0OrJg9IrXSPWArLwaC3dwZpqBL81ALetxf+5BZc6+e8kOF5xtYixJsEb7eUfO+66P4JNHip/nohwooXB9A0Wb5FQs3eIkrCHb6jYAA+6snQaAU7gmJ5uLV5zKt3vjEBV4BVLpegiQdAs+uIcayx5T9fFrf3MCk5OBa0FxazPB2yZQBG3OoLxEhG3AS6wDsy2yS9pS1o+veDq02uWAxG7GSudE4qNK6hSwFaNF1q52KQAAEmkQO6//GuYa/FmDtTSCTNK/jHpIMEpxtR+5umSD7uqCL+8pz1KrKlfrresIIfC6GojP9hLaYpXD4AHlTYDNZlWIsQNCEuqMPIXekFyvGxq+R1l9qct300Qy1WnY8Ig3ZRpaZt2hlvK/HxdeKh73KrobjoU2Hk1MYbtoTxe5Tei37cM3h7aCLH8UNACHo/kBQlWu9nXE3FGt9vCBj01drECqLVmfd2nNnSIIMncTVR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
