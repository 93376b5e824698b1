/*
 * Stand-in for the game (not the game's code): the library types the mod uses. Messages are kept
 * in a list instead of being drawn, and the active language is set by whoever plays the game's part.
 */
using System.Collections.Generic;

namespace TaleWorlds.Library
{
    public struct Color
    {
        public uint Argb;

        public static Color FromUint(uint argb)
        {
            return new Color { Argb = argb };
        }
    }

    public class InformationMessage
    {
        public string Information;
        public Color Color;

        public InformationMessage(string information, Color color)
        {
            Information = information;
            Color = color;
        }
    }

    public static class InformationManager
    {
        public static readonly List<InformationMessage> Shown = new List<InformationMessage>();

        public static void DisplayMessage(InformationMessage message)
        {
            Shown.Add(message);
        }
    }

    // The game's set of resource folders; the stand-in's loader needs none of its contents.
    public class ResourceDepot
    {
    }
}

namespace TaleWorlds.Localization
{
    public static class MBTextManager
    {
        public static string ActiveTextLanguage = "English";
    }
}
