// Stand-in for ZoomAndPan (not served): the animation helper, which sets the value at once.
using System;
using System.Windows;

namespace ZoomAndPan
{
    public static class AnimationHelper
    {
        /// <summary>
        /// Sets the property to its end value and then calls completed, as an animation of the
        /// given length would when it finishes.
        /// </summary>
        public static void StartAnimation(UIElement animatableElement, DependencyProperty dependencyProperty, double toValue, double animationDurationSeconds, EventHandler completedEvent)
        {
            animatableElement.SetValue(dependencyProperty, toValue);
            completedEvent?.Invoke(animatableElement, EventArgs.Empty);
        }
    }
}
