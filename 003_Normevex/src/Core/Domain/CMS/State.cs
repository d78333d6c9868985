/*
 * Holds an immutable state whose identity is its sequence number alone, plus a name and a color
 * packed into a long. It unpacks that color into a WPF Color or brush for display, and counts a
 * state as empty when it has no name and a zero color, whatever its number.
 */
using System;
using System.Windows.Media;

namespace Normevex.Core.Domain.CMS
{
    [Serializable]
    public readonly struct State : IEquatable<State>
    {
        public int SequenceNumber { get; }
        public string Name { get; }
        public long Color { get; }

        public State(int sequenceNumber, string name, long color)
        {
            SequenceNumber = sequenceNumber;
            Name = name;
            Color = color;
        }

        public static readonly State Empty = new State(-1, String.Empty, 0L);

        public override string ToString()
        {
            return $"{SequenceNumber} ({Name}: {GetColor()})";
        }

        /// <summary>
        /// Name and Color are ignored here, so states sharing a number are equal; GetHashCode
        /// returns that number to match.
        /// </summary>
        public bool Equals(State other)
        {
            return SequenceNumber == other.SequenceNumber;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is State state)) return false;
            return Equals(state);
        }

        public override int GetHashCode()
        {
            return SequenceNumber;
        }

        public static bool operator == (State left, State right)
        {
            return left.Equals(right);
        }

        public static bool operator != (State left, State right)
        {
            return !left.Equals(right);
        }

        public bool IsEmpty()
        {
            // GetEmpty(5) passes this check yet is unequal to Empty, since their numbers differ.
            return ((Name == null || Name == Empty.Name) && (Color == Empty.Color));
        }
        
        public static State GetEmpty(int index) => new State(index, string.Empty, 0L);

        public Color GetColor()
        {
            // The layout is AABBGGRR, with red in the low byte: 0xFF0000FF gives opaque red.
            // Masking keeps each byte in range and ignores bits above 31.
            var a = Convert.ToByte((Color & 0xff000000) >> 24);
            var b = Convert.ToByte((Color & 0xff0000) >> 16);
            var g = Convert.ToByte((Color & 0xff00) >> 8);
            var r = Convert.ToByte((Color & 0xff) >> 0);
            return new Color {A = a, R = r, G = g, B = b};
        }

        /// <summary>
        /// Each read builds a new brush.
        /// </summary>
        public SolidColorBrush ColorBrush => new SolidColorBrush(GetColor());

        public bool HasNoColor => Color == 0;
    }
}
