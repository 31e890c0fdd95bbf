using Skins.Assets;
using UnityEngine;

namespace Skins.Manifest;

/// <summary>Note to self: do not name this "IModifier"</summary>
public interface IMaterialProperty
{
    /// <summary>
    /// Apply the property on a material. One call per application, not per frame.
    ///
    /// <para>
    /// <paramref name="owner" /> identifies who is asking. Implementations that hand out
    /// shared resources should use it as a reference count key.
    ///
    /// In particular <see cref="Meshes.MeshLibrary" /> keys one hold per asset bundle, so applying
    /// this property against different targets and never identifying each one keeps the bundle alive
    /// forever and defeats <see cref="Meshes.MeshLibrary" />.SweepIdle().
    /// </para>
    ///
    /// <para>
    /// Different instances of the same property class must pass different owners.
    /// A stable object works, the property instance itself is a sensible choice.
    /// </para>
    /// </summary>
    void Apply(Material material, string propertyName, object owner);

    /// <summary>
    /// Called once each time a manifest is loaded, with the directory that manifest came from.
    /// Set up anything that reads from disk relative to it. The manifest materials are not
    /// available here (see <see cref="SkinManager"/>), so do not apply anything.
    /// </summary>
    void Initialize(string dirBase, string propertyName) { }

    /// <summary>Called when manifest is reloaded to clear resident data. Not guaranteed to be followed by <see cref="Initialize"/>.</summary>
    void Unload() { }

    /// <summary>Backward compatible, but properties using <see cref="Meshes.MeshLibrary" /> should implement these.</summary>
    void Acquire(object owner) { }

    /// <summary>
    /// Counterpart of <see cref="Acquire"/>, called with the same <paramref name="owner"/>
    /// once its last application has been restored.
    /// </summary>
    void Release(object owner) { }
}
