// Stand-in for TextMeshPro's sprite asset: a sprite sheet and its named glyphs with their pixel rects on the sheet.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    public class TMP_SpriteAsset : Object
    {
        public Texture spriteSheet;
        public List<TMP_SpriteCharacter> spriteCharacterTable = new List<TMP_SpriteCharacter>();
    }

    public class TMP_SpriteCharacter
    {
        public string name;
        public TMP_SpriteGlyph glyph;
    }

    public class TMP_SpriteGlyph
    {
        public GlyphRect glyphRect;
    }
}

namespace UnityEngine.TextCore
{
    public struct GlyphRect
    {
        public int x, y, width, height;
    }
}
