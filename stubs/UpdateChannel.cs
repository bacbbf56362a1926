// Stand-in channel: the maker's update server can't be had here, so this build of the launcher
// talks to the stand-in server (update_server.py) on this machine, whose notices are signed with
// the private half of this key, committed beside it as channel-key.xml.
namespace CruiseUpdate {
    internal static class UpdateChannel {
        internal const string Origin = "https://localhost:8443/";
        internal const string PublicKey = "<RSAKeyValue><Modulus>rKa2PkBZcb6QwdcUIDduJusMC8eZcF/Rz9CRKexCXjseDmyOCxO62XbE8ozZGAXMA8BAyn2JFS+SLo/WjDUNZfBxbZAd9gOOL53AERlpzV5dMU4sWLJq2FjD6klE1CceWZkgPFmBkndmtMB6qGQlkcbFg6zG9YMOzYJ2JOoNfNaYU/HTyCGcIRqGFES7UNU7mwBX0toMMBRABaV1IlOVpi+i6V0ak1i2PRebweBThg1fsKt8LUem7nhz/ZO2LAK/tQghterChSti9PceNDB4vi4CyO8Egazwb1ekqXdg4D7b1YHoLPjmJK2QctmHZicm1vdn9y38oB8JGr9y+lh8lw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
