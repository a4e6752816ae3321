using Xunit;

namespace UniversalIVAEditor.Tests
{
    [Collection("Game")]
    public class PresetStoreTests
    {
        [Fact]
        public void SavedLayoutIsTheDefaultForThePartType()
        {
            Part part = Game.Part("exampleCabin");
            Assert.Null(PresetStore.Default(part));
            var session = new EditSession(EditSession.New("exampleCabin", PresetStore.Library.Internals["ExampleCabinSpace"]));
            PresetStore.Save(part, session.Data);
            ConfigNode saved = PresetStore.Default(part);
            Assert.Equal("ExampleCabinSpace", saved.GetNode("UIVA_LAYOUT").GetValue("internal"));
        }
    }
}
