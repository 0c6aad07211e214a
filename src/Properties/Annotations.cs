using System;

namespace Collapse.Annotations
{
    /// <summary>
    /// Marks a method that raises INotifyPropertyChanged.PropertyChanged for the property
    /// named by its argument, or for the calling member when none is given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
