using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace IoLEDControl.Tests
{
    // The LED jobs through the HID stand-in, checking the bytes in HidDevice's own trace.
    public class LuciTests : IDisposable
    {
        readonly string traccia = Path.Combine(Ambiente.Cartella(), "traccia.txt");
        List<LedDevice> trovati; readonly List<string> log = new List<string>();

        public LuciTests() { HidDevice.FileTraccia = traccia; }
        public void Dispose() { if (trovati != null) foreach (var d in trovati) d.Dispose(); HidDevice.FileTraccia = null; Environment.SetEnvironmentVariable("YOPC_HID_DISPOSITIVI", null); }

        List<LedDevice> Trova(string collegati = null)
        {
            Environment.SetEnvironmentVariable("YOPC_HID_DISPOSITIVI", collegati);
            return trovati = LedDevice.Trova(HidDevice.Enumerate(), log);
        }
        LedDevice Quale<T>() { return trovati.Single(d => d is T); }
        // The hex of the reports of one kind (W, R, F) sent to one device since the trace began.
        List<string> Mandati(string tipo, string id)
        {
            return File.ReadAllLines(traccia).Select(r => r.Split(new[] { ' ' }, 4)).Where(c => c[1] == tipo && c[2] == id).Select(c => c[3]).ToList();
        }

        [Fact]
        public void TrovaITuttiEMandaIlColoreATutti()
        {
            Trova();
            Assert.Equal(4, trovati.Count);
            Assert.Contains("Scheda madre ASUS (Aura): trovato - 2 prese ARGB, 8 led sulla scheda, 1 presa RGB (AULA3-STUB-0207)", log);
            foreach (var d in trovati) Assert.True(d.Colore(Color.FromArgb(200, 100, 50), 50), d.Nome);
            // Board: the colour scaled by brightness, slots 0-7 for the board LEDs (mask 00FF).
            Assert.Contains(Mandati("W", "0B05:19AF"), x => x.StartsWith("EC 36 00 FF 00 64 32 19 64 32 19"));
            // Keyboard: green at exactly half of red stays off, so red (0); 50% is level 2.
            Assert.Equal("07 FF 10 00 00 00 02 00", Mandati("F", "0DB0:0B30").Last());
            // Microphone: the scaled colour in both zones.
            Assert.Contains(Mandati("F", "03F0:0F8B"), x => x.StartsWith("00 81 64 32 19 81 64 32 19"));
            // Mouse: the colour as it is, brightness in byte 6, zones 0 to 2, then the save.
            var topo = Mandati("W", "0B05:197B");
            for (int z = 0; z < 3; z++) Assert.Contains(topo, x => x.StartsWith("00 51 28 0" + z + " 00 00 32 C8 64 32"));
            Assert.StartsWith("00 50 03", topo.Last());
        }

        [Fact]
        public void SpegniMandaNeroATutti()
        {
            Trova();
            foreach (var d in trovati) Assert.True(d.Spegni(), d.Nome);
            Assert.Equal("07 FF 00 00 00 00 00 00", Mandati("F", "0DB0:0B30").Last());
            Assert.Contains(Mandati("W", "0B05:19AF"), x => x.StartsWith("EC 35 00 00 00 00"));
            Assert.Contains(Mandati("W", "0B05:197B"), x => x.StartsWith("00 51 28 02 00 00 00 00 00 00"));
        }

        [Fact]
        public void UnDispositivoStaccatoNonSiTrova()
        {
            Trova("aura,gk30,gladius");
            Assert.Equal(3, trovati.Count);
            Assert.Contains("Microfono HyperX QuadCast S: non trovato", log);
        }

        [Fact]
        public void LeAltrePreseDellaSchedaHannoUnoSlotCiascuna()
        {
            Trova("aura");
            Quale<AuraScheda>().Colore(Color.FromArgb(10, 20, 30), 100);
            var w = Mandati("W", "0B05:19AF").Where(x => x.StartsWith("EC 36")).Select(x => x.Split(' ')).ToList();
            // Slot 8 (mask 0100) takes bytes 29..31, slot 9 (mask 0200) bytes 32..34.
            Assert.Contains(w, b => b[2] == "01" && b[3] == "00" && b[29] == "0A" && b[31] == "1E" && b[5] == "00");
            Assert.Contains(w, b => b[2] == "02" && b[3] == "00" && b[32] == "0A" && b[34] == "1E" && b[29] == "00");
        }

        [Theory]
        [InlineData(255, 0, 0, 100, "00", "03")]    // red, 67..100 is level 3
        [InlineData(0, 100, 255, 33, "04", "01")]   // green under half the highest: blue, 1..33 is level 1
        [InlineData(100, 100, 100, 66, "06", "02")] // every channel lit: white
        [InlineData(200, 0, 200, 34, "05", "02")]   // red and blue: purple
        public void LaTastieraPrendeIlColorePiuVicinoEIlLivello(int r, int g, int b, int luce, string colore, string livello)
        {
            Trova("gk30");
            Quale<MsiGK30>().Colore(Color.FromArgb(r, g, b), luce);
            Assert.Equal("07 FF 10 " + colore + " 00 00 " + livello + " 00", Mandati("F", "0DB0:0B30").Last());
        }

        [Fact]
        public void NeroOLuceZeroSpengonoLaTastiera()
        {
            Trova("gk30");
            Quale<MsiGK30>().Colore(Color.Black, 80);
            Quale<MsiGK30>().Colore(Color.Red, 0);
            Assert.All(Mandati("F", "0DB0:0B30"), x => Assert.Equal("07 FF 00 00 00 00 00 00", x));
        }

        [Fact]
        public void LaLuceOltreCentoNonSuperaIlColore()
        {
            Trova("quadcast");
            Quale<QuadCastS>().Colore(Color.FromArgb(200, 100, 0), 250);
            Assert.Contains(Mandati("F", "03F0:0F8B"), x => x.StartsWith("00 81 C8 64 00"));
        }

        [Fact]
        public void UnaSchedaCheNonRispondeNonRiceveColori()
        {
            Trova("aura-muta");
            var s = Quale<AuraScheda>();
            Assert.Equal("non risponde", s.Nota);
            Assert.False(s.Colore(Color.Red, 100));
            Assert.False(s.Spegni());
        }
    }
}
