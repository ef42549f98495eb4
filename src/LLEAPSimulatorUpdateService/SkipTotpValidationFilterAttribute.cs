/*
 * Declares a member-less marker attribute for methods, used once per method and not inherited.
 */
using System;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
public class SkipTotpValidationFilterAttribute : Attribute
{
}
