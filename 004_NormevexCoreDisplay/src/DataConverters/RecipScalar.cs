using Guid = System.Guid;
using Normevex.Core.Domain;
using Normevex.Core.Model;
using System;
using System.Collections.Generic;

namespace Normevex.CoreDisplay.DataConverters
{
    /// <summary>
    /// Geometry for one reciprocating compressor channel; all values are read-only after
    /// construction.
    /// </summary>
    public class RecipScalarConfiguration
    {
        public RecipScalarType RecipScalarType;

        /// <summary>
        /// This overload leaves Name null, DirectionOfRotation at its default and the bore and rod
        /// diameters at 0.
        /// </summary>
        public RecipScalarConfiguration(Guid<RecipScalarConfiguration> id, RecipScalarType recipScalarType, float strokeLength, float connectingRodLength, float pistonAngle,
                                            float crankClearance, float headClearance, bool isCrankChannel, int waveformDataLength, int waveformDataRate)
        {
            Id = id;
            RecipScalarType = recipScalarType;
            ConnectingRodLength = connectingRodLength;
            StrokeLength = strokeLength;
            PistonAngle = pistonAngle;
            CrankClearance = crankClearance;
            HeadClearance = headClearance;
            IsCrankChannel = isCrankChannel;
            WaveformDataLength = waveformDataLength;
            WaveformDataRate = waveformDataRate;
        }

        /// <summary>
        /// Runs the shorter overload first, then sets the name, rotation and diameters it omits.
        /// </summary>
        public RecipScalarConfiguration(String name, Guid<RecipScalarConfiguration> id, RecipScalarType recipScalarType, float strokeLength, float connectingRodLength, float pistonAngle,
                                        DirectionOfRotation directionOfRotation, float boreDiameter, float crankRodDiameter, float headRodDiameter, float crankClearance, float headClearance, bool isCrankChannel,
                                        int waveformDataLength, int waveformDataRate)
            : this(id, recipScalarType, strokeLength, connectingRodLength, pistonAngle, crankClearance, headClearance, isCrankChannel, waveformDataLength, waveformDataRate)
        {
            Name = name;
            DirectionOfRotation = directionOfRotation;
            BoreDiameter = boreDiameter;
            CrankRodDiameter = crankRodDiameter;
            HeadRodDiameter = headRodDiameter;
        }

        public String Name { get; }

        public Guid<RecipScalarConfiguration> Id { get; }

        public int WaveformDataLength { get; }

        public int WaveformDataRate { get; }

        /// <summary>
        /// Gets the length of the stroke.  Length in inches
        /// </summary>
        /// <value>The length of the stroke.</value>
        public float StrokeLength { get; }

        /// <summary>
        /// Gets the length of the connecting rod.  Length in inches
        /// </summary>
        /// <value>The length of the connecting rod.</value>
        public float ConnectingRodLength { get; }

        public DirectionOfRotation DirectionOfRotation { get; }

        /// <summary>
        /// Gets the angle of the piston head.  Angle in degrees
        /// </summary>
        /// <value>The piston angle.</value>
        public float PistonAngle { get; }

        /// <summary>
        /// Diameter of engine cylinder in inches
        /// </summary>
        /// <value>The diameter of the bore.</value>
        public float BoreDiameter { get; }

        /// <summary>
        /// Gets the diameter of the crank rod.  Diameter in inches
        /// </summary>
        /// <value>The diameter of the crank rod.</value>
        public float CrankRodDiameter { get; }

        /// <summary>
        /// Gets the diameter of the head rod.  Diameter in inches
        /// </summary>
        /// <value>The diameter of the head rod.</value>
        public float HeadRodDiameter { get; }

        /// <summary>
        /// Gets the crank clearance.  Length in inches.
        /// </summary>
        /// <value>The crank clearance.</value>
        public float CrankClearance { get; }

        /// <summary>
        /// Gets the head clearance.  Length in inches.
        /// </summary>
        /// <value>The head clearance.</value>
        public float HeadClearance { get; }


        /// <summary>
        /// Gets a value indicating whether this instance is crank channel.
        /// </summary>
        /// <value><c>true</c> if this instance is crank channel; otherwise, <c>false</c>.</value>
        public bool IsCrankChannel { get; }
    }

    /// <summary>
    /// Holds indexes and pressures at four waveform points, numbered 1 to 4 and declared out of
    /// order, plus per-sample series.
    /// </summary>
    public class RecipWaveformDetails
    {
        public int SampleCount { get; set; }

        public int Index3 { get; set; }

        public float Pressure3 { get; set; }

        public int Index4 { get; set; }

        public float Pressure4 { get; set; }

        public int Index1 { get; set; }

        public float Pressure1 { get; set; }

        public int Index2 { get; set; }

        public float Pressure2 { get; set; }

        public RecipScalarStatus ValueStatus { get; set; }

        /// <summary>
        /// The lists are read-only references created empty; callers fill them rather than replace
        /// them.
        /// </summary>
        public IList<float> WaveformSamples { get; } = new List<float>();

        public IList<float> PistonPositions { get; } = new List<float>();

        public IList<float> SliceAreas { get; } = new List<float>();
    }
}
