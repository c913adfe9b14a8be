/*
 * Declares an empty marker attribute; it carries no settings, so only its presence counts.
 */
using System;
namespace CaltaRix.Framework.Data
{
    public class DataBaseExistence:Attribute
    {
    }
}
