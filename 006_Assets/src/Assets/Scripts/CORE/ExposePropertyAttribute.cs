using System;

/// <summary>Marks a property of an ExposableMonobehaviour for the inspector.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class ExposePropertyAttribute : Attribute
{
}
