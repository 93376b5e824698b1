/*
 * Stand-in for the game (not the game's code): the widgets the mod touches, holding only their
 * layout values. Widget.Update calls the protected OnUpdate, as the game does each frame.
 */
using System.Runtime.CompilerServices;
using TaleWorlds.GauntletUI.BaseTypes;
using TaleWorlds.GauntletUI.Layout;

namespace TaleWorlds.GauntletUI
{
    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right
    }

    public class Widget
    {
        public float MarginLeft { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }

        public void Update(float dt)
        {
            OnUpdate(dt);
        }

        protected virtual void OnUpdate(float dt)
        {
        }
    }
}

namespace TaleWorlds.GauntletUI.Layout
{
    public enum LayoutMethod
    {
        HorizontalLeftToRight,
        HorizontalRightToLeft
    }

    public class StackLayout
    {
        public LayoutMethod LayoutMethod { get; set; }
    }
}

namespace TaleWorlds.GauntletUI.BaseTypes
{
    public class ListPanel : Widget
    {
        public readonly StackLayout StackLayout = new StackLayout();
    }

    public class RichTextWidget : Widget
    {
    }

    public class EditableTextWidget : Widget
    {
        public string DefaultSearchText { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
    }
}

namespace TaleWorlds.MountAndBlade.GauntletUI.Widgets.Information
{
    using TaleWorlds.GauntletUI;

    public class TooltipPropertyWidget : Widget
    {
        public ListPanel ValueBackgroundSpriteWidget { get; set; }
        public Widget DefinitionLabelContainer { get; set; }
        public RichTextWidget ValueLabel { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate(float dt)
        {
            base.OnUpdate(dt);
        }
    }
}
