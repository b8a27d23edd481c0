/*
 * Checks the livery code through two fakes: a renderer that records every material assigned to
 * each slot and can be shown or hidden, and a material source that counts its lookups and has
 * nothing for tail tape. The first test covers resolving a skin index and reading a slot kind from
 * a material name. The second runs the applier twice over a mixed list of renderers, first
 * painting skin 1 and then going back to unpainted. After each run it checks which shells show,
 * which slots were written and whether the source was asked at all.
 */
using System.Collections.Generic;
using ValheimAviation;
using Xunit;
using static ValheimAviation.AviationLiveries;

namespace ValheimAviation.Tests
{
    public class LiveryTests
    {
        /// <summary>
        /// SlotCount and MaterialNameAt come from the names given to the constructor. Set holds one
        /// entry per slot and stays null until SetMaterial writes it, so a test can see exactly
        /// which slots were assigned.
        /// </summary>
        private sealed class Shell : ILiveryRenderer
        {
            public readonly string[] Materials;
            public readonly object[] Set;

            public Shell(string name, params string[] materials)
            {
                Name = name;
                Materials = materials;
                Set = new object[materials.Length];
            }

            public string Name { get; }
            public bool Enabled { get; set; } = true;
            public int SlotCount => Materials.Length;
            public string MaterialNameAt(int slot) => Materials[slot];
            public void SetMaterial(int slot, object material) => Set[slot] = material;
        }

        private sealed class Source : ILiveryMaterialSource
        {
            /// <summary>
            /// Counts every lookup, so the unpainted pass can show that it never asks for a
            /// material.
            /// </summary>
            public int Calls;

            public object Get(int variant, SlotKind kind)
            {
                Calls++;
                // Null for TapeTail means any shell with a TapeTail slot finds no material for it;
                // every other kind yields a string such as "1:Wing" naming the variant and kind.
                return kind == SlotKind.TapeTail ? null : variant + ":" + kind;
            }
        }

        [Fact]
        public void AnUnreadableSkinShowsUnpaintedAndSlotKindsAreReadFromTheMaterialNames()
        {
            // Skins 1 and 4 resolve to themselves, while -1 and 5 are out of range and fall back
            // to Unpainted.
            Assert.Equal((1, 4, Unpainted, Unpainted), (Resolve(1), Resolve(4), Resolve(-1), Resolve(5)));
            Assert.Equal("Unpainted", NameOf(9));
            Assert.False(IsPainted(Unpainted));
            Assert.Equal("AviationLivery_Blue_TapeWing", MaterialName(1, SlotKind.TapeWing));
            // Trailing " (Instance)" copies are ignored when reading the kind, and a skin-named
            // material such as AviationLivery_Black_Tail also yields its kind, although
            // AviationLivery_Green_Wing is refused below.
            foreach (var (name, kind) in new[] { ("AviationLiveryShell_TapeTail", SlotKind.TapeTail),
                         ("AviationLiveryShell_Solid (Instance) (Instance)", SlotKind.Solid), ("AviationLivery_Black_Tail", SlotKind.Tail) })
            {
                Assert.True(TryKindFromMaterialName(name, out SlotKind read), name);
                Assert.Equal(kind, read);
            }
            // Null, a lower-case prefix and an unknown suffix such as Wing2 are all refused, so
            // the match is exact and case-sensitive.
            foreach (string name in new[] { null, "AviationLivery_Green_Wing", "aviationliveryshell_wing", "AviationLiveryShell_Wing2" })
            {
                Assert.False(TryKindFromMaterialName(name, out _), name);
            }
        }

        [Fact]
        public void ASkinPaintsWholeShellsOnlyAndHidesTheRest()
        {
            var upper = new Shell("LiveryShell_Wing_Upper", "AviationLiveryShell_Solid", "AviationLivery_Red_Wing (Instance)", "AviationLiveryShell_TapeWing");
            var lower = new Shell("LiveryShell_Wing_Lower", "AviationLiveryShell_Wing", "AviationLiveryShell_Wing", "AviationLiveryShell_Solid");
            var tail = new Shell("LiveryShell_Tail", "AviationLiveryShell_Tail", "AviationLiveryShell_TapeTail", "AviationLiveryShell_Solid");
            var other = new Shell("Fuselage", "AviationLiveryShell_Wing") { Enabled = false };
            // The null entry is skipped and the disabled "Fuselage" is not a LiveryShell_ object,
            // so PartsFound counts only the three shells.
            var shells = new List<ILiveryRenderer> { upper, null, lower, tail, other };

            LiveryApplyResult result = AviationLiveryApplier.Apply(shells, new Source(), 1);
            // Of the 3 shells found, only upper is shown; lower and tail are the 2 skipped. Each
            // shell is either painted in full or hidden.
            Assert.Equal((1, true, 3, 1, 2), (result.Variant, result.Painted, result.PartsFound, result.PartsShown, result.PartsSkipped));
            Assert.True(upper.Enabled);
            Assert.Equal(new object[] { "1:Solid", "1:Wing", "1:TapeWing" }, upper.Set);
            Assert.False(lower.Enabled, "slots that do not match the part");
            Assert.False(tail.Enabled, "a missing texture");
            // No slot of tail was written, not even its Tail slot, which comes before the failing
            // TapeTail one. Materials for a shell are therefore all gathered before any is
            // assigned.
            Assert.Equal(new object[3], tail.Set);
            Assert.False(other.Enabled);
            Assert.Null(other.Set[0]);

            var source = new Source();
            // Clearing a slot and showing "other" before the unpainted pass lets the test prove
            // two things: that pass hides shells without assigning anything, and it leaves
            // renderers that are not shells untouched.
            upper.Set[0] = null;
            other.Enabled = true;
            result = AviationLiveryApplier.Apply(shells, source, -1);
            Assert.Equal((Unpainted, false, 3, 0, 0), (result.Variant, result.Painted, result.PartsFound, result.PartsShown, result.PartsSkipped));
            Assert.False(upper.Enabled);
            Assert.True(other.Enabled);
            Assert.Equal(0, source.Calls);
            Assert.Null(upper.Set[0]);
        }
    }
}
