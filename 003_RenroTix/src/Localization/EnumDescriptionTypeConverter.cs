namespace RenroTix.Localization {
    ///<summary>RenroTix.Localization.EnumDescriptionTypeConverter
    /// Shows an enum value as the text of its Description attribute (the application's ResourceString
    /// attribute derives from it and reads its own resources), or as its name when it has none.
    ///</summary>
    public class EnumDescriptionTypeConverter : System.ComponentModel.EnumConverter {
        public EnumDescriptionTypeConverter (System.Type type) : base(type) {
        }

        public override object ConvertTo (System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, System.Type destinationType) {
            if (destinationType == typeof(string) && value != null) {
                System.Reflection.FieldInfo field = value.GetType().GetField(value.ToString());
                if (field != null) {
                    System.ComponentModel.DescriptionAttribute description = (System.ComponentModel.DescriptionAttribute)System.Attribute.GetCustomAttribute(field, typeof(System.ComponentModel.DescriptionAttribute));
                    if (description != null && !string.IsNullOrEmpty(description.Description))
                        return description.Description;
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
} // END namespace RenroTix.Localization
