using System;

namespace WebBinding
{
    /// <summary>
    /// Represents the data of a bound property value change, raised by a <see cref="BindingsHandler"/>.
    /// </summary>
    public class PropertyValueChangedEventArgs : EventArgs
    {
    }
}
