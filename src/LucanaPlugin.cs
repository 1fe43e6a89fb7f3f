using BepInEx;
using LucanaMod.Survivors.Lucana;

namespace LucanaMod
{
    // Eclipse Requiem registers with the Ancient Scepter add-on when it is loaded, and the config
    // entries with the Risk of Options menu.
    [BepInDependency("com.DestroyedClone.AncientScepter", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
    public class LucanaPlugin : BaseUnityPlugin
    {
        public const string MODUID = "com.PelviBex.LucanaMod";
        public const string MODNAME = "LucanaMod";
        public const string MODVERSION = "1.0.0";

        private void Awake()
        {
            Log.Init(Logger);
            Modules.Config.MyConfig = Config;
            Modules.Language.Init();

            new LucanaSurvivor().Initialize();

            // Hands everything registered above to the game.
            new Modules.ContentPacks().Initialize();
        }
    }
}
