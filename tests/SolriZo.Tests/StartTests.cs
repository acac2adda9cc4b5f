using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using BrimeVan;
using WindowsFormsApplication1;
using Xunit;

namespace SolriZo.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartLogsTheHostAndTheServerTakesTheProjectsOwnClient()
        {
            Form1 form = App.Form;
            Assert.StartsWith("MiriVan SolriZo 1.0", (string)form.Invoke(new Func<string>(() => form.Text)));
            Assert.Contains("Startup", App.StartupLog);
            Assert.Contains(Dns.GetHostName(), App.StartupLog);
            Assert.Equal(Dns.GetHostName(), App.Field<TextBox>("txtCompName").Text);
            Assert.True(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GARDETRA")));

            App.ClearLog();
            TcpTimeClient client = new TcpTimeClient();
            client.Open();
            App.WaitForLog("TCP Connection accepted from");
            Image green = App.Field<PictureBox>("ledGREEN").Image;
            Assert.True(App.WaitFor(() => App.Field<PictureBox>("ledGUI").Image == green, 2000));

            client.Close();
            App.WaitForLog("TCP Connection Closed");
            Assert.True(App.WaitFor(() => App.Field<PictureBox>("ledGUI").Image == App.Field<PictureBox>("ledRED").Image, 2000));

            // ClMain ends once the server drops the client.
            App.ClearLog();
            client = new TcpTimeClient();
            client.Open();
            Thread reader = new Thread(client.ClMain) { IsBackground = true };
            reader.Start();
            App.WaitForLog("TCP Connection accepted from");
            client.Send((short)GardetraTCPCommands.GardetraClose);
            Assert.True(reader.Join(5000));
            client.Close();
        }
    }
}
