/*
 * Each test starts with both licence files and the registry value s deleted and with
 * Licenza.Carica called, so the state is a fresh two-hour trial. Server answers every request with
 * one fixed JSON body and points YOPCCONTROL_API at it. Dispose closes the server and clears the
 * variable so that later tests do not reach a closed port.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace IoLEDControl.Tests
{
    // The trial and the licence server's answers; every test starts from a first start.
    public class LicenzaTests : IDisposable
    {
        static readonly string Copia1 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IoLEDControl", "licenza.dat");
        static readonly string Copia2 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElraRex", "yopccontrol-licenza.dat");
        HttpListener server;

        public LicenzaTests() { Cancella(); Licenza.Carica(); }
        public void Dispose() { if (server != null) server.Close(); Environment.SetEnvironmentVariable("YOPCCONTROL_API", null); Cancella(); }

        internal static void Cancella()
        {
            // All three are cleared so that no stored trial state carries over into the next test.
            File.Delete(Copia1); File.Delete(Copia2);
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\ElraRex\YoPCControl", true)) if (k != null) k.DeleteValue("s", false);
        }

        // A server of the test's own on 127.0.0.1 that always gives the same answer.
        void Server(string risposta)
        {
            if (server != null) server.Close();
            // Port 0 lets the system choose a free port. The listener is stopped at once so that
            // HttpListener can bind that same port.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int porta = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            server = new HttpListener(); server.Prefixes.Add("http://127.0.0.1:" + porta + "/"); server.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // GetContext throws once the listener is closed, which ends the loop, and
                        // the empty catch lets the background thread finish quietly.
                        var c = server.GetContext(); byte[] b = Encoding.UTF8.GetBytes(risposta);
                        c.Response.ContentType = "application/json"; c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("YOPCCONTROL_API", "http://127.0.0.1:" + porta + "/");
        }

        [Fact]
        public void LaProvaContaIlTempoEFinisce()
        {
            Assert.Equal("Prova: 2 h 0 min rimasti", Licenza.Stato());
            // Conta takes seconds: 60 s leaves 119 of the 120 minutes, and Carica reads the same
            // 119 back from storage.
            Licenza.Conta(60);
            Assert.Equal("Prova: 1 h 59 min rimasti", Licenza.Stato());
            Licenza.Carica();
            Assert.Equal(119, Licenza.MinutiRimasti);
            // 60 + 7140 = 7200 s, the full two hours, so the trial ends and is still ended after a
            // reload.
            Licenza.Conta(7140);
            Assert.True(Licenza.ProvaFinita);
            Assert.False(Licenza.PuoUsare);
            Assert.Equal("Prova finita", Licenza.Stato());
            Licenza.Carica();
            Assert.True(Licenza.ProvaFinita);
        }

        [Fact]
        public void UnSigilloRottoFinisceLaProva()
        {
            Licenza.Conta(600);
            // The copy on disk is made to say that no time was used, without a new seal.
            string[] r = Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(Copia1))).Split('\n');
            // Index 5 is the sixth line of the decoded record. Changing it without a matching seal
            // makes Carica treat the record as broken and end the trial.
            r[5] = "0";
            File.WriteAllText(Copia1, Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", r))));
            Licenza.Carica();
            Assert.True(Licenza.ProvaFinita);
        }

        [Fact]
        public void UnCodiceRifiutatoNonSblocca()
        {
            Server("{\"ok\":false}");
            Licenza.Conta(60);
            Assert.Equal("Codice non valido.", Licenza.Attiva("ABCD-1234"));
            Assert.False(Licenza.Sbloccata);
            // A rejected code leaves the trial time untouched: 119 minutes remain after the 60 s
            // counted.
            Assert.Equal(119, Licenza.MinutiRimasti);
        }

        [Fact]
        public void IlServerNonSbloccaSenzaUnaFirmaValida()
        {
            // The answer claims an unlock, but its signature does not verify, so the state stays a
            // full trial.
            Server("{\"sbloccata\":true,\"firma\":\"eyJhcHAiOiJ5b3BjY29udHJvbCJ9.AAAA\"}");
            Licenza.Controlla();
            Assert.False(Licenza.Sbloccata);
            Assert.Equal("Prova: 2 h 0 min rimasti", Licenza.Stato());
        }

        [Fact]
        public void IlServerPuoFinireLaProvaMaNonAllungarla()
        {
            Server("{\"sbloccata\":false,\"provaFinita\":true}");
            Licenza.Controlla();
            Assert.True(Licenza.ProvaFinita);
            Server("{\"sbloccata\":false,\"provaFinita\":false}");
            Licenza.Controlla();
            // Once the server has ended the trial, a later answer saying it is not over does not
            // reopen it.
            Assert.True(Licenza.ProvaFinita);
        }

        [Fact]
        public void SenzaServerLoDice()
        {
            // The test expects nothing to listen on port 9 of loopback, so Attiva returns its
            // connection message and Controlla leaves the program locked.
            Environment.SetEnvironmentVariable("YOPCCONTROL_API", "http://127.0.0.1:9/");
            Assert.Equal("Non riesco a collegarmi a licenze.example. Controlla internet.", Licenza.Attiva("ABCD-1234"));
            Licenza.Controlla();
            Assert.False(Licenza.Sbloccata);
        }
    }
}
