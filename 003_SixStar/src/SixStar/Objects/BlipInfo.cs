/*
 * Describes a map blip as a set of optional fields and tests whether a live blip matches it. A
 * field left null is not checked, so an empty BlipInfo matches any usable blip.
 */
using GTA;

namespace SixStar.Objects
{
    public struct BlipInfo
    {
        public string Text;
        public int? Alpha;
        public float? Size;
        public bool? FlashBlip;
        public bool? RotateBlip;
        public bool? ShowOnLegend;
        public BlipColor? Color;
        public BlipColor? Color2;
        public BlipSprite? Sprite;

        public bool DoesBlipMatch(Blip blip, bool isColor2 = false)
        {
            if (!blip.IsUsable())
                return false;
            if (Sprite.HasValue && blip.Sprite != Sprite.Value)
                return false;
            // Color is compared only when a sprite is given and BlipManager.IsSpriteFixedColor
            // does not report that sprite as fixed. While FlashBlip is on and isColor2 is set,
            // Color2 is the expected color if it has a value.
            if (Sprite.HasValue && Color.HasValue && !BlipManager.IsSpriteFixedColor(Sprite.Value))
            {
                var col = (FlashBlip == true && isColor2 && Color2.HasValue) ? Color2.Value : Color.Value;
                if (blip.Color != col)
                    return false;
            }
            return true;
        }
    }
}
