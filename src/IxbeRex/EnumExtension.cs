/*
 * Turns an enum value into display text: the text of its member's DescriptionAttribute if it has
 * one, otherwise the name from ToString.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace IxbeRex
{
    public static class EnumExtension
    {
        public static string Description(this Enum value)
        {
            if (value == null)
            {
                throw new NullReferenceException();
            }
            // A combined flags value or an undefined number gives a ToString result that names no
            // single field, so GetField returns null and that text is returned as is.
            var name = value.ToString();
            FieldInfo fi = value.GetType().GetField(name);
            if (fi != null)
            {
                DescriptionAttribute descriptionAttribute =
                    (DescriptionAttribute)Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute));
                if (descriptionAttribute != null)
                {
                    return descriptionAttribute.Description;
                }
            }
            return name;
        }
    }
}
