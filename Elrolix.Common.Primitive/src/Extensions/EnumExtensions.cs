/*
 * Returns the text of an enum value's Description attribute, falling back to the value's name.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Elrolix.Common.Primitive.Extensions
{
    public static class EnumExtensions
    {
        public static string ToDescription(this Enum en)
        {
            // Combined flags or undefined values format as text such as "A, B" or "3", which
            // matches no member, so the plain ToString result is returned.
            MemberInfo[] memInfo = en.GetType().GetMember(en.ToString());

            if (memInfo is not null && memInfo.Length > 0)
            {
                var attributes = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

                if (attributes is not null && attributes.Length > 0)
                {
                    return ((DescriptionAttribute)attributes[0]).Description;
                }
            }

            return en.ToString();
        }
    }
}
