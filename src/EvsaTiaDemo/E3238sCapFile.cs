/*
 * Reads and writes capture files made of a fixed 512-byte big-endian header followed by raw 16- or
 * 32-bit integer samples. The reading constructor parses the header, derives the sample rate,
 * sample count and duration, and leaves the file open so that GetBlock can seek to any playback
 * block and return scaled floats. Playback is split into blocks of NumPlaybackSamplesPerBlock
 * samples, and a block index kept between calls is moved by each GetBlock call. Writing is a
 * separate sequence: SaveDataStart, any number of SaveData calls, then SaveDataStop, which
 * rewrites the header with the final block count. E3238sArrayConversion supplies the byte-order
 * conversions for both directions.
 */
using System;
using System.IO;
using System.Net;
using System.Text;


/// <summary>
/// Fields are public so callers can read the parsed header, or set it before saving, since
/// GetBinaryHeader writes them back out.
/// </summary>
class E3238sCapFile {

    public enum DataType : int { Int16 = 0, Int32 = 1 }
    public enum PlaybackDirection : int { Next, Previous, Begin, End }

    const int DEFAULT_SAMPLES_PER_BLOCK = 1024;
    /// <summary>
    /// Header length in bytes; sample data starts at this file offset.
    /// </summary>
    const int DATA_OFFSET = 512;

    public string version;
    public double timeStamp;
    public double span;
    public double centerFreq;
    public double scalar;
    public double deltaT;
    public DataType dataType;
    public int adcOverload;
    public Boolean complex;
    public int mirror;
    public int numBlocks;
    public int blocksize;
    public int channel;
    public int syncStatus;
    public int corrected;


    /// <summary>
    /// Bytes per stored integer: 2 for Int16 data, 4 for anything else.
    /// </summary>
    public int sizeofDataPoint; 
    public double sampleRate;
    public double duration;

    /// <summary>
    /// Count of stored integers; for complex data each sample takes two of them, so it is twice
    /// numSamples.
    /// </summary>
    int numPoints;
    int numSamples;

    int numPlaybackSamplesPerBlock;
    int numPlaybackBlocks;
    /// <summary>
    /// Index of the last block returned; -1 means no block yet, so the next Next call yields block
    /// 0.
    /// </summary>
    int playbackBlockIdx;

    FileStream fs;
    BinaryReader br;

    public E3238sCapFile() { }

    /// <summary>
    /// Opens the file for reading and keeps the stream for later GetBlock calls; fields are read in
    /// file order, so each offset step must match the width of the field just read.
    /// </summary>
    public E3238sCapFile(string filename) {

        fs = File.OpenRead(filename);
        br = new BinaryReader(fs);

        byte[] data = br.ReadBytes(DATA_OFFSET);

        int offset = 0;

        version = E3238sArrayConversion.toString(data, offset);
        offset += 8;

        timeStamp = E3238sArrayConversion.toDouble(data, offset);
        offset += 8;

        span = E3238sArrayConversion.toDouble(data, offset);
        offset += 8;

        centerFreq = E3238sArrayConversion.toDouble(data, offset);
        offset += 8;

        scalar = E3238sArrayConversion.toDouble(data, offset);
        offset += 8;

        deltaT = E3238sArrayConversion.toDouble(data, offset);
        offset += 8;

        // Header layout: 48 bytes of string and doubles, 208 reserved bytes, nine 4-byte ints and
        // 88 more reserved bytes, for 48+208+36+88 = 380 bytes read out of the 512.
        offset += 208;  // skip reserved1 and parameters fields

        dataType = (DataType)E3238sArrayConversion.toInt(data, offset);
        offset += 4;

        adcOverload = E3238sArrayConversion.toInt(data, offset);
        offset += 4;

        complex = (E3238sArrayConversion.toInt(data, offset)) == 0 ? false : true;
        offset += 4;

        mirror = E3238sArrayConversion.toInt(data, offset);
        offset += 4;

        numBlocks = E3238sArrayConversion.toInt(data, offset);
        offset += 4;

        blocksize = E3238sArrayConversion.toInt(data, offset);
        offset += 4;

        channel = E3238sArrayConversion.toInt(data, offset);
        offset += 4;

        syncStatus = E3238sArrayConversion.toInt(data, offset);
        offset += 4;

        corrected = E3238sArrayConversion.toInt(data, offset);
        offset += 4;

        offset += 88; // skip over reserved2 and apignore fields;

        // Example: deltaT 1e-6 gives sampleRate 1e6; numBlocks 4 and blocksize 2048 give 8192
        // points, which become 4096 samples if complex, so duration is 4.096 ms.
        sampleRate = 1/deltaT;
        numPoints = numBlocks * blocksize;
        numSamples = numPoints;

        if (complex) {
            numSamples = numSamples / 2;
        }

        duration = (numSamples) / sampleRate;

        if (dataType == DataType.Int16) {
            sizeofDataPoint = 2;
        } else {
            sizeofDataPoint = 4;
        }

        // Setting the property also computes numPlaybackBlocks, which needs numSamples, so it must
        // run after numSamples is set.
        NumPlaybackSamplesPerBlock = DEFAULT_SAMPLES_PER_BLOCK;
        playbackBlockIdx = -1;
    }

    public void Rewind() {
        playbackBlockIdx = -1;
    }


    /// <summary>
    /// The samples array must hold at least NumPlaybackSamplesPerBlock values, doubled for complex
    /// data, because that many raw values are read and converted.
    /// </summary>
    public void GetBlock(PlaybackDirection dir, float[] samples, 
                         ref double timeOffset) {

        int arraypoints = numPlaybackSamplesPerBlock;
        int point;
        byte[] bytes;
       
        if (complex) {
            arraypoints *= 2;
        }

        if (samples.Length < arraypoints) {
            throw new Exception("GetBlock: array too small");
        }


        switch (dir) {
            case PlaybackDirection.Next:       playbackBlockIdx++;                    break;
            case PlaybackDirection.Previous:   playbackBlockIdx--;                    break;
            case PlaybackDirection.Begin:      playbackBlockIdx = 0;                  break;
            case PlaybackDirection.End:        playbackBlockIdx = numPlaybackBlocks-1; break;
        }

        // An index below zero is clamped to the first block, and one past the end wraps to the
        // first block, so repeated Next calls loop over the file.
        if (playbackBlockIdx < 0) {
            playbackBlockIdx = 0;
        } else if (playbackBlockIdx >= numPlaybackBlocks) {
            playbackBlockIdx = 0;
        }

        // Example: 1024 complex samples per block gives 2048 points; block 3 starts at point 6144,
        // and timeOffset is 6144 / sampleRate / 2, which is the time of sample 3072.
        point = playbackBlockIdx * arraypoints;
        // A block that would run past the stored data is replaced by the first block.
        if ((point + arraypoints) > numPoints) {
            point = 0;
        }

        timeOffset = point / sampleRate;
        if (complex) {
            timeOffset = timeOffset / 2;
        }

        // Byte position is the point index times the value width plus the header size.
        fs.Seek((point * sizeofDataPoint) + DATA_OFFSET, SeekOrigin.Begin);
        bytes = br.ReadBytes(arraypoints * sizeofDataPoint);

        fromByteArrayToFloatArray(bytes, samples, (float)scalar, arraypoints);
    }

    public int NumPlaybackSamplesPerBlock {

        get {
            return numPlaybackSamplesPerBlock;
        }

        set {
            numPlaybackSamplesPerBlock = value;
            numPlaybackBlocks = numSamples / numPlaybackSamplesPerBlock;
        }
    }

    public int NumPlaybackBlocks {

        get {
            return numPlaybackBlocks;
        }
    }

    /// <summary>
    /// Each value is stored big-endian; reversing its bytes in place lets BitConverter read it on a
    /// little-endian host, so the input buffer is altered and cannot be converted twice.
    /// </summary>
    private void fromByteArrayToFloatArray(byte[] bytes, float[] dst, float scale, int numPoints) {

        int i;
        if (dataType == DataType.Int32) {
            for (i = 0; i < numPoints; i++) {
                int z = (i * 4);
                Array.Reverse(bytes, z, 4);
                dst[i] = BitConverter.ToInt32(bytes, z) * scale;
            }
        } else {
            for (i = 0; i < numPoints; i++) {
                int z = (i * 2);
                Array.Reverse(bytes, z, 2);
                dst[i] = BitConverter.ToInt16(bytes, z) * scale;
            }
        }
    }

    long numPointsSaved;
    BinaryWriter writeFile;

    /// <summary>
    /// Writes a header first so the data lands at offset 512; numBlocks is zeroed here and filled
    /// in by SaveDataStop.
    /// </summary>
    public void SaveDataStart(string filename) {
        numPointsSaved = 0;
        numBlocks = 0;
        blocksize = 2048;
        writeFile = new BinaryWriter(File.Open(filename, FileMode.Create));
        writeFile.Write(GetBinaryHeader());
    }

    /// <summary>
    /// Each int is written as four big-endian bytes, whatever dataType says.
    /// </summary>
    public void SaveData(int[] data) {
        for (int i = 0; i < data.Length; i++) {
            writeFile.Write(IPAddress.HostToNetworkOrder(data[i]));
        }
        numPointsSaved += data.Length;
    }

    public void SaveDataStop() {

        blocksize = 2048;
        // Whole blocks only: 5000 saved points give 5000 / 2048 = 2 blocks, and the remaining 904
        // points are not counted.
        numBlocks = (int)(numPointsSaved / blocksize);
 

        // The header is rewritten in place at the start of the file so it carries the final
        // numBlocks, then the writer is closed; no SaveData call may follow.
        writeFile.Seek(0, SeekOrigin.Begin);
        writeFile.Write(GetBinaryHeader());
        writeFile.Close();
    }

    /// <summary>
    /// Divides each value by scalar and truncates toward zero, the inverse of the scaling applied
    /// when reading.
    /// </summary>
    byte[] GetBytes32Bit(float[] data) {
        byte[] dst = new byte[data.Length * 4];
        int dataidx = 0;

        for (int i = 0; i < data.Length; i++) {
            int x = (int)(data[i] / scalar);
            Array.Copy(E3238sArrayConversion.NetworkBytes(x), 0, dst, dataidx, 4);
            dataidx += 4;
        }
        return dst;
    }

    byte[] GetBytes16Bit(float[] data) {
        byte[] dst = new byte[data.Length * 2];
        int dataidx = 0;

        for (int i = 0; i < data.Length; i++) {
            short x = (short)(data[i] / scalar);
            Array.Copy(E3238sArrayConversion.NetworkBytes(x), 0, dst, dataidx, 2);
            dataidx += 2;
        }
        return dst;
    }

    /// <summary>
    /// Builds the header with the same layout the constructor parses; the reserved ranges and the
    /// trailing bytes stay zero.
    /// </summary>
    byte[] GetBinaryHeader() {

        byte[] data = new byte[DATA_OFFSET];
        int dataidx = 0;

        // The string literal carries its own terminating zero byte because NetworkBytes(string)
        // adds none, and the reader stops at the first zero.
        Array.Copy(E3238sArrayConversion.NetworkBytes("B.01.00\0"), 0, data, dataidx, 8);
        dataidx += 8;
        Array.Copy(E3238sArrayConversion.NetworkBytes(timeStamp), 0, data, dataidx, 8);
        dataidx += 8;
        Array.Copy(E3238sArrayConversion.NetworkBytes(span), 0, data, dataidx, 8);
        dataidx += 8;
        Array.Copy(E3238sArrayConversion.NetworkBytes(centerFreq), 0, data, dataidx, 8);
        dataidx += 8;
        Array.Copy(E3238sArrayConversion.NetworkBytes(scalar), 0, data, dataidx, 8);
        dataidx += 8;
        Array.Copy(E3238sArrayConversion.NetworkBytes(deltaT), 0, data, dataidx, 8);
        dataidx += 8;
        dataidx += 208;

        Array.Copy(E3238sArrayConversion.NetworkBytes(((int)dataType)), 0, data, dataidx, 4);
        dataidx += 4;
        Array.Copy(E3238sArrayConversion.NetworkBytes(adcOverload), 0, data, dataidx, 4);
        dataidx += 4;
        Array.Copy(E3238sArrayConversion.NetworkBytes(complex), 0, data, dataidx, 4);
        dataidx += 4;
        Array.Copy(E3238sArrayConversion.NetworkBytes(mirror), 0, data, dataidx, 4);
        dataidx += 4;
        Array.Copy(E3238sArrayConversion.NetworkBytes(numBlocks), 0, data, dataidx, 4);
        dataidx += 4;
        Array.Copy(E3238sArrayConversion.NetworkBytes(blocksize), 0, data, dataidx, 4);
        dataidx += 4;
        Array.Copy(E3238sArrayConversion.NetworkBytes(channel), 0, data, dataidx, 4);
        dataidx += 4;
        Array.Copy(E3238sArrayConversion.NetworkBytes(syncStatus), 0, data, dataidx, 4);
        dataidx += 4;
        Array.Copy(E3238sArrayConversion.NetworkBytes(corrected), 0, data, dataidx, 4);
        dataidx += 4;

        return data;
    }
} // class E3238sCapFile


/// <summary>
/// Converts between big-endian byte layouts and .NET values.
/// </summary>
class E3238sArrayConversion {

    public static int toInt(byte[] data, int offset) {
        int x = 0;

        x = BitConverter.ToInt32(data, offset);
        x = IPAddress.NetworkToHostOrder(x);
        return x;
    }

    public static float toFloat(byte[] data, int offset) {
        Array.Reverse(data, offset, 4);
        return BitConverter.ToSingle(data, offset);
    }


    public static double toDouble(byte[] data, int offset) {
        Array.Reverse(data, offset, 8);
        return BitConverter.ToDouble(data, offset);
    }

    public static String toString(byte[] data, int offset) {
        int numBytes = 0;

        // Scans for a zero byte; if none is found before the array ends, the index goes past the
        // end and an exception is thrown.
        while (data[offset + numBytes] != 0) {
            numBytes++;
        }

        return Encoding.ASCII.GetString(data, offset, numBytes);
    }

    public static byte[] NetworkBytes(String val) {
        byte[] dst = new byte[val.Length];

        for (int i = 0; i < dst.Length; i++) {
            // Each character is cut to its low byte and no terminator is appended.
            dst[i] = (byte)val[i];
        }
        return dst;
    }

    public static byte[] NetworkBytes(short val) {
        byte[] dst = BitConverter.GetBytes(val);
        Array.Reverse(dst);

        return dst;
    }

    public static byte[] NetworkBytes(int val) {
        byte[] dst = BitConverter.GetBytes(val);
        Array.Reverse(dst);
        return dst;
    }

    public static byte[] NetworkBytes(double val) {
        byte[] dst = BitConverter.GetBytes(val);
        Array.Reverse(dst);
        return dst;
    }

    public static byte[] NetworkBytes(bool val) {
        // A bool is stored as a 4-byte int, 1 for true and 0 for false.
        return NetworkBytes(val == true ? 1 : 0);

    }


} // class E3238sArrayConversion
