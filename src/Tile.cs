using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Collapse
{
    /// <summary>
    /// Wraps a board button together with its block type, stored in the button's Tag, and a
    /// collapsed flag. Collapse disables and flags the tile at once, then plays a storyboard that
    /// fades the button, shrinks it to 5×5 and moves its margin inward and back before hiding it.
    /// Undo makes it visible again, fades it in to a given size and enables it. Clone makes a
    /// shallow copy that shares the same button.
    /// </summary>
    class Tile
    {
        public Tile(Button element, BlockType type)
        {
            Element = element;
            Element.Tag = type;
            IsCollapsed = false;
        }

        public Button Element { get; private set; }

        public bool IsCollapsed { get; private set; }

        public Tile Clone()
        {
            // The copy shares Element with the original, so animating either one moves the same
            // button, but IsCollapsed is kept separately.
            return (Tile) MemberwiseClone();
        }

        public void Collapse(Action completeAction = null, int duration = 500)
        {
            var sb = new Storyboard();

            var animOpacity = new DoubleAnimation(0, TimeSpan.FromMilliseconds(duration));
            var animWidth = new DoubleAnimation(5, TimeSpan.FromMilliseconds(duration));
            var animHeight = new DoubleAnimation(5, TimeSpan.FromMilliseconds(duration));
            // A 70-pixel-wide button gets a 40-pixel margin on its left and right (70 / 1.75).
            var animIn = new ThicknessAnimation(
                new Thickness(Element.ActualWidth/1.75, Element.ActualHeight/1.75, Element.ActualWidth/1.75,
                    Element.ActualHeight/1.75), TimeSpan.FromMilliseconds(duration));
            // With the default 500 ms, this starts at 250 ms, so the storyboard ends at 750 ms.
            var animOut = new ThicknessAnimation(new Thickness(0), TimeSpan.FromMilliseconds(duration))
            {
                BeginTime = TimeSpan.FromMilliseconds(duration/2d)
            };

            Storyboard.SetTargetProperty(animOpacity, new PropertyPath(UIElement.OpacityProperty));
            Storyboard.SetTargetProperty(animWidth, new PropertyPath(FrameworkElement.WidthProperty));
            Storyboard.SetTargetProperty(animHeight, new PropertyPath(FrameworkElement.HeightProperty));
            Storyboard.SetTargetProperty(animIn, new PropertyPath(FrameworkElement.MarginProperty));
            Storyboard.SetTargetProperty(animOut, new PropertyPath(FrameworkElement.MarginProperty));

            Storyboard.SetTarget(sb, Element);

            sb.Children.Add(animOpacity);
            sb.Children.Add(animWidth);
            sb.Children.Add(animHeight);
            sb.Children.Add(animIn);
            sb.Children.Add(animOut);

            // The tile is disabled and flagged before the animation, so clicks made while it
            // shrinks are ignored.
            Element.IsEnabled = false;
            IsCollapsed = true;

            // Hidden keeps the button's layout space, so neighbouring tiles do not shift.
            sb.Completed += (s, e) => { Element.Visibility = Visibility.Hidden; };

            sb.Begin();
        }

        public void Undo(double width, double height, Action completeAction = null, int duration = 500)
        {
            // Returns without animating while the tile is flagged as collapsed and its button is
            // disabled.
            if (IsCollapsed && !Element.IsEnabled)
                return;

            var sb = new Storyboard();

            var animOpacity = new DoubleAnimation(1, TimeSpan.FromMilliseconds(duration));
            var animWidth = new DoubleAnimation(width, TimeSpan.FromMilliseconds(duration));
            var animHeight = new DoubleAnimation(height, TimeSpan.FromMilliseconds(duration));

            Storyboard.SetTargetProperty(animOpacity, new PropertyPath(UIElement.OpacityProperty));
            Storyboard.SetTargetProperty(animWidth, new PropertyPath(FrameworkElement.WidthProperty));
            Storyboard.SetTargetProperty(animHeight, new PropertyPath(FrameworkElement.HeightProperty));

            Storyboard.SetTarget(sb, Element);

            sb.Children.Add(animOpacity);
            sb.Children.Add(animWidth);
            sb.Children.Add(animHeight);

            Element.IsEnabled = true;
            IsCollapsed = false;
            // The button is made visible before the fade starts, so the fade-in can be seen.
            Element.Visibility = Visibility.Visible;

            sb.Completed += (s, e) => { Element.IsEnabled = true; };

            sb.Begin();
        }
    }
}
