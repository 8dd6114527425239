using Xunit;
namespace IoLEDControl.Tests { public class ProvaTests { [Fact] public void Uno() { Assert.Equal(4, HidDevice.Enumerate().Count); } } }
