/*
 * Declares an empty marker attribute with no data; only its presence can be detected.
 */
using System;

namespace CaltaRix.Framework.Data
{
    public class ForeignKey:Attribute
    {
    }
}
