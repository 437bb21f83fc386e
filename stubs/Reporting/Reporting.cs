// Stand-in for the reporting library that the pairing dialog calls for its QR code: only the
// types and members that dialog uses. Exporting hands the barcode's text on to QRCoder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;

namespace DevExpress.Drawing
{
    public enum DXPaperKind
    {
        Custom
    }

    public enum DXImageFormat
    {
        Png
    }
}

namespace DevExpress.Drawing.Printing
{
    public class DXMargins
    {
        // The export draws the code alone, so margins are not kept.
        public DXMargins(float left, float right, float top, float bottom)
        {
        }
    }
}

namespace DevExpress.XtraPrinting
{
    public class ImageExportOptions
    {
        public DXImageFormat Format { get; set; }
    }
}

namespace DevExpress.XtraPrinting.BarCode
{
    public enum QRCodeCompactionMode
    {
        Byte
    }

    public enum QRCodeErrorCorrectionLevel
    {
        L
    }

    public enum QRCodeVersion
    {
        AutoVersion
    }

    public class QRCodeGenerator
    {
        public QRCodeCompactionMode CompactionMode { get; set; }
        public QRCodeErrorCorrectionLevel ErrorCorrectionLevel { get; set; }
        public QRCodeVersion Version { get; set; }
    }
}

namespace DevExpress.XtraReports.UI
{
    public class XRBarCode
    {
        public QRCodeGenerator Symbology { get; set; }
        public bool AutoModule { get; set; }
        public bool ShowText { get; set; }
        public string Text { get; set; }
        public float WidthF { get; set; }
        public float HeightF { get; set; }
    }

    public class Band
    {
        public List<XRBarCode> Controls { get; } = new List<XRBarCode>();
    }

    public class DetailBand : Band
    {
    }

    public class XtraReport : IDisposable
    {
        public List<Band> Bands { get; } = new List<Band>();
        public DXPaperKind PaperKind { get; set; }
        public int PageWidth { get; set; }
        public int PageHeight { get; set; }
        public DXMargins Margins { get; set; }

        /// <summary>
        /// Writes the first barcode as a PNG QR code in byte mode, at its generator's error
        /// correction level, with modules sized to fill the barcode's width.
        /// </summary>
        public void ExportToImage(Stream stream, ImageExportOptions options)
        {
            var barcode = Bands.SelectMany(b => b.Controls).First();
            var symbology = barcode.Symbology ?? new QRCodeGenerator();
            var level = Enum.Parse<QRCoder.QRCodeGenerator.ECCLevel>(symbology.ErrorCorrectionLevel.ToString());
            using (var data = QRCoder.QRCodeGenerator.GenerateQrCode(barcode.Text, level,
                symbology.CompactionMode == QRCodeCompactionMode.Byte))
            {
                int pixelsPerModule = Math.Max(1, (int)barcode.WidthF / data.ModuleMatrix.Count);
                byte[] png = new QRCoder.PngByteQRCode(data).GetGraphic(pixelsPerModule);
                stream.Write(png, 0, png.Length);
            }
        }

        // The export holds nothing open, so there is nothing to release.
        public void Dispose()
        {
        }
    }
}
