using System;

namespace ValteMex.Common.Utility
{
    public static class EnumHelper
    {
        /// <summary>
        /// Turns a member name or number, as text, into a value of the enum T; Enum.Parse throws
        /// when the text is neither.
        /// </summary>
        public static T ParseEnum<T>(string value)
        {
            return (T)Enum.Parse(typeof(T), value);
        }
    }
}
