/*
 * Holds a mutable pair of integer coordinates, set through the constructor.
 */
namespace TelmeVik.View
{
    public class POICordinate
    {
        /// <summary>
        /// Public fields, so callers can change X and Y later.
        /// </summary>
        public int X;

        public int Y;

        public POICordinate(int x, int y)
        {
            X = x;
            Y = y;
        }
    }
}
