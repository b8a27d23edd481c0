/*
 * Field-only records: a PreviewRole with prefab, child path, material and shader names, and a path
 * with per-slot roles.
 */
using UnityEngine;

namespace ValheimAviation
{
    internal sealed class PreviewDonorSpec
    {
        public PreviewRole Role;
        public string Prefab;
        public string ChildPath;
        public string MaterialName;
        public string ShaderName;
        public string Why;
    }

    internal sealed class PreviewPartSpec
    {
        public string Path;
        public PreviewRole[] Slots;
    }
}
