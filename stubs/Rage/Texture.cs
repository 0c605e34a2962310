// Stands in for the game's plug-in host API: Texture, an image loaded from a file (Game.CreateTextureFromFile).
using System.Drawing;

namespace Rage
{
    public sealed class Texture
    {
        internal Texture(Image image)
        {
            Image = image;
            Size = image.Size;
        }

        internal Image Image { get; }

        internal Size Size { get; }
    }
}
