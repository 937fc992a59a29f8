/*
 * Describes a map blip's colour, sprite, scale, label, rotation and legend visibility.
 */
using GTA;

public class BlipInfo
{
    public BlipColor Color;
    public bool RotateBlip;
    public bool ShowOnLegend;
    public BlipSprite Sprite;
    public float Size = 1f;
    public string Text = "";
}
