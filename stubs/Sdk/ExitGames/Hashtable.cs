// Stands in for ExitGames.Client.Photon.Hashtable from Photon's client library (Photon3Unity3D.dll, not on
// any registry). As in PUN classic it is a System.Collections.Hashtable: a missing key reads null, foreach
// yields DictionaryEntry, and it casts to System.Collections.Hashtable (SoccarBall does).
namespace ExitGames.Client.Photon
{
    public class Hashtable : System.Collections.Hashtable
    {
    }
}
