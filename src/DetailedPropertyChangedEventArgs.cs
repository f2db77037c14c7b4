/*
 * Property-change event data that carries the changed property's name plus its value before and
 * after the change, typed by the generic parameter.
 */
using System.ComponentModel;

namespace Rendario.Applications.Perseus.Project
{
    public class DetailedPropertyChangedEventArgs<T> : PropertyChangedEventArgs
    {
        public DetailedPropertyChangedEventArgs(string propertyName, T oldValue, T newValue)
            : base(propertyName)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }
}
