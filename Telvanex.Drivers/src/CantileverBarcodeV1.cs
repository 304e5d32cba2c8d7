/*
 * Turns a barcode byte stream of '<'-terminated text fields into read-only properties. The
 * constructor reads the fields in a fixed order. Each GetString call starts where the previous one
 * ended, and CheckField stops on a field read past the end. The first field selects the version 1
 * or version 2 layout. After the last field, the position must equal the stream length; only then
 * are the texts stored and numbers parsed with the invariant culture.
 */
using System.Globalization;

namespace Telvanex.Drivers;

public class CantileverBarcodeV1
{
    /// <summary>
    /// Parses the strange cantilever barcode data format
    /// </summary>
    /// <remarks>
    /// <para>Fields are separated by a '&lt;' character</para>
    /// <para>Version "1" and version "2" layouts are supported</para>
    /// </remarks>
    public CantileverBarcodeV1(IEnumerable<byte> d)
    {
        // The stream is copied into an array once, because GetString counts and skips over it on
        // every call.
        var data = d.ToArray();
        if (!data.Any()) throw new ArgumentException("Invalid data format");

        // The version is read from position 0. With non-empty data it is never null, so the
        // null-forgiving use below holds. A stream starting with '<' gives an empty version, which
        // falls through to the final else and throws.
        var version = GetString(data, new Tuple<string?, int>(null, 0));

        CheckField(version, "Version");

        Tuple<string?, int> servicetag, manufacturer, serverpath, cantileverid;
        Tuple<string?, int> name, springconstant, length, width;
        Tuple<string?, int> resoAir, resoLiquid, qAir, qLiquid;

        if (version!.Item1 == "1")
        {
            manufacturer = GetString(data, version);
            CheckField(manufacturer, "Manufacturer");

            serverpath = GetString(data, manufacturer);
            CheckField(serverpath, "ServerPath");

            cantileverid = GetString(data, serverpath);
            CheckField(cantileverid, "CantileverId");

            name = GetString(data, cantileverid);
            CheckField(name, "Name");

            springconstant = GetString(data, name);
            CheckField(springconstant, "SpringConstant");

            length = GetString(data, springconstant);
            CheckField(length, "Length");

            width = GetString(data, length);
            CheckField(width, "Width");

            resoAir = GetString(data, width);
            CheckField(resoAir, "Resonance Air Frequency");

            resoLiquid = GetString(data, resoAir);
            CheckField(resoLiquid, "Resonance Liquid Frequency");

            qAir = GetString(data, resoLiquid);
            CheckField(qAir, "QAir");

            qLiquid = GetString(data, qAir);
            CheckField(qLiquid, "QLiquid");

            // The last field must be followed by exactly one '<' that ends the stream. Without
            // that '<', the position is one past the length. Extra trailing bytes leave it short
            // of the length. Both cases throw.
            if (qLiquid.Item2 != data.Length)
                throw new ArgumentException($"Too long data stream {qLiquid.Item2} {data.Length}");

            // Assign the parsed fields
            BarcodeDataVersion = version.Item1;

            CantileverName = name!.Item1!;
            Manufacturer = manufacturer.Item1!;
            ServerPath = serverpath.Item1!;

            // In version 1 the cantilever id is both the id text and the serial number. It must
            // therefore be an unsigned decimal integer, or uint.Parse throws.
            IontipId = cantileverid.Item1!;
            LanlefenSerialNumber = uint.Parse(cantileverid.Item1!);

            // Parsed with the invariant culture, so the decimal separator does not depend on the
            // machine settings.
            SpringConstant = double.Parse(springconstant.Item1!, CultureInfo.InvariantCulture);
            Length = double.Parse(length.Item1!, CultureInfo.InvariantCulture);
            Width = double.Parse(width.Item1!, CultureInfo.InvariantCulture);
            ResonanceAirFrequency = double.Parse(resoAir.Item1!, CultureInfo.InvariantCulture);
            ResonanceLiquidFrequency = double.Parse(resoLiquid.Item1!, CultureInfo.InvariantCulture);
            QAir = double.Parse(qAir.Item1!, CultureInfo.InvariantCulture);
            QLiquid = double.Parse(qLiquid.Item1!, CultureInfo.InvariantCulture);
        }
        else if (version.Item1 == "2")
        {
            // Version 2 has six fields of its own. Properties that only version 1 fills stay null
            // or 0 here, and version 1 likewise leaves these properties unset.
            var waferlongname = GetString(data, version);
            CheckField(waferlongname, "WaferLongName");

            cantileverid = GetString(data, waferlongname);
            CheckField(cantileverid, "CantileverId");

            servicetag = GetString(data, cantileverid);
            CheckField(servicetag, "LanlefenSerialNumber");

            var aperatureSizeNanoMeters = GetString(data, servicetag);
            CheckField(aperatureSizeNanoMeters, "AperatureSize");

            var adapterlot = GetString(data, aperatureSizeNanoMeters);
            CheckField(adapterlot, "AdapterLOT");

            var manufacturedDate = GetString(data, adapterlot);
            CheckField(manufacturedDate, "ManufacturedDate");

            if (manufacturedDate.Item2 != data.Length)
                throw new ArgumentException($"Too long data stream {manufacturedDate.Item2} {data.Length}");

            // Assign the parsed fields
            WaferLongName = waferlongname.Item1!;
            IontipId = cantileverid.Item1!;
            // Here the serial number comes from the third field, not from the cantilever id.
            LanlefenSerialNumber = uint.Parse(servicetag.Item1!);
            AperatureSizeNanoMeters = double.Parse(aperatureSizeNanoMeters.Item1!, CultureInfo.InvariantCulture);
            AdapterLOT = adapterlot.Item1!;
            ManufacturedDate = manufacturedDate.Item1!;
            BarcodeDataVersion = version.Item1;
        }
        else
        {
            throw new ArgumentException($"Cannot parse data format of version {version.Item1}");
        }
    }

    public string BarcodeDataVersion { get; }

    public string CantileverName { get; }
    public string Manufacturer { get; }
    public string ServerPath { get; }
    public uint LanlefenSerialNumber { get; }
    public string IontipId { get; }
    public double AperatureSizeNanoMeters { get; }
    public string AdapterLOT { get; }
    public string ManufacturedDate { get; }
    public string WaferLongName { get; }

    public double SpringConstant { get; }
    public double Length { get; }
    public double Width { get; }
    public double ResonanceAirFrequency { get; }
    public double ResonanceLiquidFrequency { get; }

    public double QAir { get; }

    public double QLiquid { get; }

    /// <summary>
    /// Only a null text counts as missing. An empty field passes and can fail later only in a
    /// number parse. Example: for "1&lt;", the manufacturer reads as "" at position 3. The next
    /// read starts at 3, past the length of 2, so it yields null and ServerPath is reported missing
    /// at position 3.
    /// </summary>
    private void CheckField(Tuple<string?, int> data, string field)
    {
        if (data.Item1 == null) throw new ArgumentException("Missing field '" + field + "' at position " + data.Item2);
    }

    /// <summary>
    /// Will return the string value of the next string from the cantilever barcode
    /// </summary>
    /// <param name="data">The data stream. Every string in this steam is separated by a '&lt;' character</param>
    /// <param name="previousBlock">The previous block. Its position is where reading starts</param>
    /// <returns>string value (ascii decoded) and the next position to read from, or a null string if no data left</returns>
    private Tuple<string?, int> GetString(IEnumerable<byte> data, Tuple<string?, int> previousBlock)
    {
        var startPosition = previousBlock.Item2;

        // no data to parse
        if (data.Count() < startPosition)
        {
            // A start equal to the length still yields an empty string. Null appears only one
            // position further on.
            return new Tuple<string?, int>(null, startPosition);
        }

        // Reading stops before the next '<', or at the end of the stream if none follows.
        var newData = data.Skip(startPosition).TakeWhile(b => b != '<').ToArray();
        // Each byte is cast straight to a char, so the string length equals the number of bytes
        // consumed.
        var newString = string.Join("", newData.Select(b => (char)b));
        // The field plus one separator are skipped. Example: at start 2 in "1<abc<", the field is
        // "abc" and the next position is 2 + 3 + 1 = 6.
        return new Tuple<string?, int>(newString, startPosition + newString.Length + 1);
    }
}
