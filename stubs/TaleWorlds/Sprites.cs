/*
 * Stand-in for the game (not the game's code): sprite categories and textures, with no GPU. A
 * category loads by asking the resource context for each of its sheet names; the game's own
 * loader gives a texture that carries only its name, and an engine texture keeps its bytes and size.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;

namespace TaleWorlds.TwoDimension
{
    public interface ITwoDimensionResourceContext
    {
        Texture LoadTexture(ResourceDepot resourceDepot, string name);
    }

    public class Texture
    {
        public readonly EngineTexture PlatformTexture;

        public Texture(EngineTexture platformTexture)
        {
            PlatformTexture = platformTexture;
        }
    }

    public class SpriteData
    {
        public readonly Dictionary<string, SpriteCategory> SpriteCategories = new Dictionary<string, SpriteCategory>();
    }

    public class SpriteCategory
    {
        public readonly List<string> SheetNames = new List<string>();
        public readonly List<Texture> SpriteSheets = new List<Texture>();

        public void Load(ITwoDimensionResourceContext context, ResourceDepot resourceDepot)
        {
            SpriteSheets.Clear();
            foreach (string name in SheetNames) SpriteSheets.Add(context.LoadTexture(resourceDepot, name));
        }
    }
}

namespace TaleWorlds.Engine
{
    public sealed class Texture
    {
        public string Name;
        public byte[] Data;
        public int Width;
        public int Height;
        public bool IsAlwaysValid;

        public static Texture CreateFromByteArray(byte[] data, int width, int height)
        {
            return new Texture { Data = data, Width = width, Height = height };
        }

        public void SetTextureAsAlwaysValid()
        {
            IsAlwaysValid = true;
        }
    }
}

namespace TaleWorlds.Engine.GauntletUI
{
    using TaleWorlds.TwoDimension;

    public class EngineTexture
    {
        public readonly Engine.Texture Texture;

        public EngineTexture(Engine.Texture texture)
        {
            Texture = texture;
        }
    }

    public class TwoDimensionEngineResourceContext : ITwoDimensionResourceContext
    {
        // The game's own loader: the stand-in has no resource files, so the texture is named only.
        [MethodImpl(MethodImplOptions.NoInlining)]
        Texture ITwoDimensionResourceContext.LoadTexture(ResourceDepot resourceDepot, string name)
        {
            return new Texture(new EngineTexture(new Engine.Texture { Name = name }));
        }
    }

    public static class UIResourceManager
    {
        public static SpriteData SpriteData;
        public static TwoDimensionEngineResourceContext ResourceContext;
        public static ResourceDepot ResourceDepot;
    }
}
