/*
 * Moves everything Content registered into the game's content load. Initialize subscribes this
 * provider to the game's provider collection. LoadStaticContentAsync takes the pending pack as the
 * loaded one and starts an empty pending pack, so anything registered after that waits for the
 * next load. GenerateContentPackAsync then copies the loaded pack into the game's output.
 */
using System.Collections;
using RoR2.ContentManagement;

namespace LucanaMod.Modules
{
    // Hands the mod's content to the game when the game collects its content packs.
    internal class ContentPacks : IContentPackProvider
    {
        // What Content has registered since the last load; the load takes it whole.
        internal static ContentPack pending = new ContentPack();
        internal static ContentPack contentPack = new ContentPack();

        public string identifier => LucanaPlugin.MODUID;

        public void Initialize()
        {
            ContentManager.collectContentPackProviders += ContentManager_collectContentPackProviders;
        }

        private void ContentManager_collectContentPackProviders(ContentManager.AddContentPackProviderDelegate addContentPackProvider)
        {
            addContentPackProvider(this);
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            // The pending pack is taken as-is. Swapping in a new pending pack right after keeps
            // later registrations out of the pack already taken.
            contentPack = pending;
            contentPack.identifier = identifier;
            pending = new ContentPack();
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
