// Stand-in for the Radar plugin's service: not the real Radar plugin. It keeps the line and blip
// types and the lines and blips that plugins add, and raises LandcellChanged when it notices, on a
// frame of the game's loop, that the player's landcell changed. It draws nothing; the example host
// and the tests read what it holds.
using System;
using System.Collections.Generic;
using System.Drawing;
using Decal.Adapter;
using Decal.Interop.Input;

namespace Vallara.DecalPlugins.RadarService {
    /// <summary>
    /// The colours and icons a type is created with are for drawing, which this stand-in does not do.
    /// </summary>
    public class RadarLineType {
        internal RadarLineType(string name) {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class RadarBlipType {
        internal RadarBlipType(string name) {
            Name = name;
            Distant = true;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Whether the blips are shown at a distance too, not only nearby.
        /// </summary>
        public bool Distant { get; set; }
    }

    public class RadarLine {
        internal RadarLine(RadarLineType type, uint startLandcell, float x1, float y1, float z1, uint endLandcell, float x2, float y2, float z2) {
            Type = type;
            StartLandcell = startLandcell;
            Start = new float[] { x1, y1, z1 };
            EndLandcell = endLandcell;
            End = new float[] { x2, y2, z2 };
        }

        public RadarLineType Type { get; set; }
        public uint StartLandcell { get; private set; }
        public float[] Start { get; private set; }
        public uint EndLandcell { get; private set; }
        public float[] End { get; private set; }
    }

    public class RadarBlip {
        internal RadarBlip(RadarBlipType type, uint landcell, double x, double y, double z) {
            Type = type;
            Landcell = landcell;
            Position = new double[] { x, y, z };
        }

        public RadarBlipType Type { get; private set; }
        public uint Landcell { get; private set; }
        public double[] Position { get; private set; }
    }

    public class LandcellChangedEventArgs : EventArgs { }

    public delegate void LandcellChangedEventHandler(object source, LandcellChangedEventArgs e);

    public class Radar {
        private static Radar instance;

        private readonly TimerClass frames = new TimerClass();
        private int landcell;

        public static Radar Instance {
            get {
                if (instance == null) { instance = new Radar(); }
                return instance;
            }
        }

        private Radar() {
            landcell = CoreManager.Current.Host.Actions.Landcell;
            frames.Timeout += OnFrame;
            frames.Start(1);
        }

        public event LandcellChangedEventHandler LandcellChanged;

        public List<RadarLineType> LineTypes { get; } = new List<RadarLineType>();
        public List<RadarBlipType> BlipTypes { get; } = new List<RadarBlipType>();
        public List<RadarLine> Lines { get; } = new List<RadarLine>();
        public List<RadarBlip> Blips { get; } = new List<RadarBlip>();

        public RadarLineType CreateLine(string name, Color color) {
            RadarLineType type = new RadarLineType(name);
            LineTypes.Add(type);
            return type;
        }

        /// <summary>
        /// A blip type that looks the same nearby and at a distance.
        /// </summary>
        public RadarBlipType CreateBlip(string name, int icon, Color color) {
            return CreateType(name, icon, icon, color, color);
        }

        public RadarBlipType CreateType(string name, int icon, int distantIcon, Color color, Color distantColor) {
            RadarBlipType type = new RadarBlipType(name);
            BlipTypes.Add(type);
            return type;
        }

        public RadarLine AddLine(RadarLineType type, uint startLandcell, float x1, float y1, float z1, uint endLandcell, float x2, float y2, float z2) {
            RadarLine line = new RadarLine(type, startLandcell, x1, y1, z1, endLandcell, x2, y2, z2);
            Lines.Add(line);
            return line;
        }

        public void RemoveLine(RadarLine line) {
            Lines.Remove(line);
        }

        public RadarBlip AddBlip(RadarBlipType type, uint landcell, double x, double y, double z) {
            RadarBlip blip = new RadarBlip(type, landcell, x, y, z);
            Blips.Add(blip);
            return blip;
        }

        /// <summary>
        /// A null blip removes nothing.
        /// </summary>
        public void RemoveBlip(RadarBlip blip) {
            Blips.Remove(blip);
        }

        private void OnFrame(Timer source) {
            int now = CoreManager.Current.Host.Actions.Landcell;
            if (now != landcell) {
                landcell = now;
                if (LandcellChanged != null) { LandcellChanged(this, new LandcellChangedEventArgs()); }
            }
        }
    }
}
