/*
 * Builds skin defs and simple four-colour icons for them.
 */
using RoR2;
using UnityEngine;

namespace LucanaMod.Modules
{
    public static class Skins
    {
        // A skin that shows the model under root with the given renderer infos.
        public static SkinDef CreateSkinDef(string skinName, Sprite skinIcon, CharacterModel.RendererInfo[] defaultRendererInfos, GameObject root)
        {
            SkinDef skinDef = ScriptableObject.CreateInstance<SkinDef>();
            skinDef.name = skinName;
            skinDef.nameToken = skinName;
            skinDef.icon = skinIcon;
            skinDef.rootObject = root;
            // The renderer infos are cloned, so later writes into the caller's array leave this
            // skin's entries unchanged.
            skinDef.rendererInfos = (CharacterModel.RendererInfo[])defaultRendererInfos.Clone();
            skinDef.gameObjectActivations = new SkinDef.GameObjectActivation[0];
            return skinDef;
        }

        // A skin icon made of four triangles meeting in the middle: top, right, bottom and left.
        public static Sprite CreateSkinIcon(Color top, Color right, Color bottom, Color left)
        {
            const int size = 128;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int dx = x - size / 2, dy = y - size / 2;
                    // Example: the pixel at (100, 70) gives dx 36 and dy 6; |dx| is larger and dx
                    // is positive, so it is painted right. On the diagonals |dx| equals |dy|, so
                    // top or bottom wins, and the centre pixel (0, 0) is bottom. Texture rows
                    // count up from the bottom, so dy > 0 is the top.
                    Color color = Mathf.Abs(dx) > Mathf.Abs(dy) ? (dx > 0 ? right : left) : (dy > 0 ? top : bottom);
                    texture.SetPixel(x, y, color);
                }
            }
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f));
        }
    }
}
