/*
 * Carries one GardetraTCPCommands value and a 16-bit sample rate as event data; the constructor
 * sets both, and the read-write properties can replace them later.
 */
using System;
using BrimeVan;

namespace BrimeVan
{
    public class TCPCommandEventArgs : EventArgs
    {
        private GardetraTCPCommands command;
        private Int16 samplerate;

        public TCPCommandEventArgs(GardetraTCPCommands iCommand, Int16 iSampleRate)
        {
            command = iCommand;
            samplerate = iSampleRate;
        }

        public GardetraTCPCommands iCommand
        {
            get { return command; }
            set { command = value; }
        }

        public Int16 iSampleRate
        {
            get { return samplerate; }
            set { samplerate = value; }
        }
    }
}
