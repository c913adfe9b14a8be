/*
 * Declares an attribute that only holds validation settings as settable properties. Nothing here
 * reads or enforces them, so any checking is left to code that inspects the attribute.
 */
using System;

namespace CaltaRix.Framework.Data
{
    public class AutoValidation : Attribute
    {
        private bool _AllowNull;
        private string _Expression;
        private string _ErrorMessage;
        private ValidationType _Type;

        public bool AllowNull { get => _AllowNull; set => _AllowNull = value; }
        public string Expression { get => _Expression; set => _Expression = value; }
        public string ErrorMessage { get => _ErrorMessage; set => _ErrorMessage = value; }
        public ValidationType Type { get => _Type; set => _Type = value; }

        /// <summary>
        /// Number is the first member (0), so it is the default value of Type when a usage leaves
        /// Type unset.
        /// </summary>
        public enum ValidationType
        {
            Number,
            Custom,
            DataBaseExistence
        }
    }
}
