/*
 * Server settings with defaults. Saves is derived from Root and left out of serialization.
 */
namespace PalworldHost {
    public class Options {
        public string Root="",Steam="";public int Port=8211,Players=32,WorkerThreads=0;
        public bool PublicLobby=false,LegacyPerfArgs=false,EnableGameDataApi=false;
        public string App="2394010";
        [System.Web.Script.Serialization.ScriptIgnore] public string Saves{get{return System.IO.Path.Combine(Root,"Pal\\Saved\\SaveGames");}}
    }
}
