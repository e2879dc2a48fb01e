using UnityEngine;

namespace Vorehalla.Dev
{
    /// <summary>
    /// Opens a mesh for reading: the mesh itself when its data can be read, else a copy
    /// whose data can.
    /// </summary>
    internal static class MeshOpen
    {
        /// <summary>A readable mesh with the data of <paramref name="original"/>, or null when none can be had.</summary>
        public static Mesh For(Mesh original)
        {
            if (original == null) return null;
            if (original.isReadable) return original;
            var copy = Object.Instantiate(original);
            if (copy != null && copy.isReadable) return copy;
            if (copy != null) Object.Destroy(copy);
            return null;
        }
    }
}
