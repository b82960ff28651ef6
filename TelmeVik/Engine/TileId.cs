/*
 * Holds a tile identifier as a string, compares tiles by that exact string, and hashes them by
 * parsing it as a 64-bit integer cut down to an int.
 */
using System;
using System.Globalization;

namespace TelmeVik.Engine
{
    class TileId
    {
        public string Id { get; set; }

        public TileId(string id_) { Id = id_; }

        /// <summary>
        /// The invariant culture keeps the text the same on every machine, so -5 always becomes
        /// "-5".
        /// </summary>
        public TileId(int id_) { Id = id_.ToString(CultureInfo.InvariantCulture); }

        public static bool operator ==(TileId x, TileId y)
        {
            // Two nulls are equal; one null side is not.
            if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
            {
                return ReferenceEquals(x, y);
            }
            else
            {
                // This is ordinal string comparison, so "7" and "07" are unequal even though both
                // parse to 7.
                return x.Id == y.Id;
            }
        }

        public override bool Equals(System.Object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }
            else
            {
                TileId p = (TileId)obj;
                return this.Id == p.Id;
            }
        }

        public override int GetHashCode()
        {
            // Equal Ids give equal hashes, but an Id that is not a whole number makes Int64.Parse
            // throw here.
            return ToInt();
        }

        public static bool operator !=(TileId x, TileId y)
        {
            return !(x == y);
        }

        public int ToInt()
        {
            var longId = ToLong();
            return (int)longId;
        }

        public long ToLong()
        {
            return Int64.Parse(Id, CultureInfo.InvariantCulture);
        }
    }
}
