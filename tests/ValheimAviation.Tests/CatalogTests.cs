/*
 * Checks the static catalogs without booting: each catalog's self-validation, the assembly's
 * requirement lists, biplane piece-name matching, ordinal prefab lookup and propeller-style
 * normalisation.
 */
using System.Linq;
using ValheimAviation;
using Xunit;

namespace ValheimAviation.Tests
{
    public class CatalogTests
    {
        [Fact]
        public void ComponentAndAssemblyCatalogsAreConsistent()
        {
            // Validate returns null when the catalog is consistent.
            Assert.Null(AviationComponentCatalog.Validate());
            Assert.Null(AviationAssemblyCatalog.Validate());
            Assert.Equal(5, AviationAssemblyCatalog.NativeRequirements.Count());
            // The hidden requirements are compared in this exact order.
            Assert.Equal(new[] { "DeerHide", "LeatherScraps", "Resin", "BronzeNails" },
                AviationAssemblyCatalog.HiddenRequirements.Select(r => r.Prefab));
        }

        [Fact]
        public void BiplanePieceNameMatchesItsClone()
        {
            // The "(Clone)" suffix that instantiated objects carry is still recognised.
            Assert.True(AviationAssemblyCatalog.IsBiplanePieceName("AviationAircraft_Biplane(Clone)"));
            // The match is case-sensitive, and a null name is rejected rather than throwing.
            Assert.False(AviationAssemblyCatalog.IsBiplanePieceName("aviationaircraft_biplane"));
            Assert.False(AviationAssemblyCatalog.IsBiplanePieceName(null));
        }

        [Fact]
        public void ComponentLookupIsOrdinal()
        {
            Assert.True(AviationComponentCatalog.TryFindByPrefab(AviationComponentCatalog.Get(AviationComponentKind.Propeller).PrefabName, out var def));
            Assert.Equal(AviationComponentKind.Propeller, def.Kind);
            // The ordinal lookup misses a lowercase name, and a failed lookup leaves the out value
            // null.
            Assert.False(AviationComponentCatalog.TryFindByPrefab("aviationpropelleritem", out def));
            Assert.Null(def);
        }

        [Fact]
        public void PropellerStylesFallBackToTheFirst()
        {
            Assert.Equal(0, AviationPropellerStyles.Normalize(-1));
            // Count itself is out of range, so valid styles run from 0 to Count − 1, and anything
            // outside falls back to 0.
            Assert.Equal(0, AviationPropellerStyles.Normalize(AviationPropellerStyles.Count));
            Assert.Equal("Unpainted", AviationPropellerStyles.NameOf(AviationPropellerStyles.Unpainted));
        }
    }
}
