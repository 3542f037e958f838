/*
 * Supplies XAML with the values of an enum type, minus any value marked with InvisibleAttribute,
 * for use as a list of choices. The type is checked when it is set and read again in ProvideValue.
 * A nullable enum type also gets an extra empty first entry.
 */
using QuavaVex.Attributes;
using System;
using System.Linq;
using System.Windows.Markup;

namespace QuavaVex.ExtensionMethods
{
    public class EnumBindingExtension : MarkupExtension
    {
        private Type enumType;
    
        public EnumBindingExtension(Type enumType)
        {
            EnumType = enumType;
        }
    
        public Type EnumType
        {
            get { return enumType; }
            set
            {
                if (value != enumType)
                {
                    // A null type passes this check and is only rejected later by ProvideValue. A
                    // Nullable<T> of an enum passes because the check runs on its underlying type.
                    if (null != value)
                    {
                        Type enumType = Nullable.GetUnderlyingType(value) ?? value;
                        if (!enumType.IsEnum)
                            throw new ArgumentException("Type must be for an Enum.");
                    }
    
                    enumType = value;
                }
            }
        }
    
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (null == enumType)
                throw new InvalidOperationException("The EnumType must be specified.");
    
            Type actualEnumType = Nullable.GetUnderlyingType(enumType) ?? enumType;
            // A value is kept only when GetEnumAttribute<InvisibleAttribute> returns null, so
            // hidden members never reach the list.
            Array enumValues = Enum.GetValues(actualEnumType)
                                   .Cast<Enum>()
                                   .Where(e => e.GetEnumAttribute<InvisibleAttribute>() == null)
                                   .ToArray();

            // Allows Binding to a nullable property.
            if (actualEnumType == enumType)
                return enumValues;
    
            // For a nullable enum the result is one slot longer and values are copied from index
            // 1. Index 0 keeps the default null of an object array, so three visible values give
            // [null, A, B, C].
            Array tempArray = Array.CreateInstance(typeof(object), enumValues.Length + 1);
            enumValues.CopyTo(tempArray, 1);
            return tempArray;
        }
    }
}
