using System;

namespace Skins.Interop;

/// <summary>
/// Marker attribute that can only be placed on classes and is not inherited by subclasses.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class RegisterIl2CppAttribute : Attribute {}
