using System.Globalization;
using BeldeVex.Network;

namespace BeldeVex.Domain
{
    /// <summary>Constants for Нарисуй судно.</summary>
    public static class FishCaptchaMath
    {
        public const int StageSize = 700;
        public const int SkyHeight = 275;
        public const int Columns = 7;
        public const int Rows = 4;
        public const int CellCount = Columns * Rows;
        public const int CellWidth = 80;
        public const int CellHeight = 70;
        public const int OriginX = 60;
        public const int OriginY = 270;
        public const int DecoyPasses = 7;
        public const int ShipLocType = 29;
        public const string Salt = "dscaptcha";

        public static void CellOrigin(int cell, out int x, out int y)
        {
            int col = cell % Columns;
            int row = cell / Columns;
            x = OriginX + col * CellWidth;
            y = OriginY + row * CellHeight;
        }

        public static string BuildAnswer(int markSum)
        {
            string inner = WireProtocol.ComputeMd5Hex(markSum.ToString(CultureInfo.InvariantCulture));
            return WireProtocol.ComputeMd5Hex(inner + Salt);
        }
    }
}
