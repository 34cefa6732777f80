/*
 * Marker attribute for properties and fields; it has no members.
 */
using System;

namespace EvsaLio
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)] public class JsonRequestIgnoreAttribute : Attribute { }
}
