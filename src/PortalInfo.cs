/*
 * Holds one gate's listing data and moves whole lists of gates through a ZPackage. WriteList
 * writes a count and then each field in a fixed order, and ReadList reads them back in exactly
 * that order, so the two methods must change together.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Portaler
{
    public class PortalInfo
    {
        public ZDOID Id;
        public string Name;
        public Vector3 Position;
        public Quaternion Rotation;
        public string BiomeCode;
        public long BuiltAt;
        public int Category;       // Categories.*
        public int Color;          // PortalColors.*
        public ZDOID LinkTarget = ZDOID.None;

        public bool IsLinked { get { return LinkTarget != ZDOID.None; } }

        public string DisplayName
        {
            // Empty names show as (unnamed). This also covers null names, which are written as
            // empty strings.
            get { return string.IsNullOrEmpty(Name) ? "(unnamed)" : Name; }
        }

        public static void WriteList(ZPackage pkg, List<PortalInfo> list)
        {
            pkg.Write(list.Count);
            foreach (var p in list)
            {
                pkg.Write(p.Id);
                // Null strings are written as empty, so a gate that is read back never has a null
                // Name or BiomeCode.
                pkg.Write(p.Name ?? "");
                pkg.Write(p.Position);
                pkg.Write(p.Rotation);
                pkg.Write(p.BiomeCode ?? "");
                pkg.Write(p.BuiltAt);
                pkg.Write(p.Category);
                pkg.Write(p.Color);
                pkg.Write(p.LinkTarget);
            }
        }

        public static List<PortalInfo> ReadList(ZPackage pkg)
        {
            int count = pkg.ReadInt();
            var list = new List<PortalInfo>();
            for (int i = 0; i < count; i++)
            {
                // Category and Color go through their Clamp methods as they are read, instead of
                // being taken raw.
                list.Add(new PortalInfo
                {
                    Id = pkg.ReadZDOID(),
                    Name = pkg.ReadString(),
                    Position = pkg.ReadVector3(),
                    Rotation = pkg.ReadQuaternion(),
                    BiomeCode = pkg.ReadString(),
                    BuiltAt = pkg.ReadLong(),
                    Category = Categories.Clamp(pkg.ReadInt()),
                    Color = PortalColors.Clamp(pkg.ReadInt()),
                    LinkTarget = pkg.ReadZDOID()
                });
            }
            return list;
        }
    }
}
