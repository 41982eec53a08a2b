// Stand-in for the outside library X360, which no registry serves: only the members that
// QuickBootX calls. STFSPackage packs for real, but in a plain layout of its own (the magic of
// the signing kind, the header values, the images, then each file's name and bytes; numbers
// big-endian), not true STFS: it has no hash tables, no signature and no real LIVE keys.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using X360.IO;
using X360.Other;

namespace X360.IO
{
    public enum DJFileMode { Open }
    public enum EndianType { BigEndian }

    public class DJsIO
    {
        internal FileStream Stream; //null when the file could not be opened

        public DJsIO(string FilePath, DJFileMode Mode, EndianType Endian)
        {
            FileNameShort = FilePath.Substring(FilePath.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
            try { Stream = new FileStream(FilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite); }
            catch (Exception) { Stream = null; }
        }

        public string FileNameShort { get; private set; }
        public bool Accessed { get { return Stream != null; } }
        public void Close() { if (Stream != null) { Stream.Close(); } }
    }
}

namespace X360.Other
{
    public class LogRecord { }
}

namespace X360.STFS
{
    public enum STFSType : uint { Type0 }
    public enum PackageType : uint { GamesOnDemand = 0x7000, GameDemo = 0x80000 }
    public enum TransferLock : uint { AllowTransfer }
    public enum StrongSigned { LIVE }

    public class RSAParams
    {
        internal StrongSigned Kind;
        public RSAParams(StrongSigned Kind) { this.Kind = Kind; }
    }

    public class HeaderData
    {
        public string Description, Title_Display, Publisher, Title_Package;
        public PackageType ThisType;
        public uint TitleID;
        public byte[] SeriesID, SeasonID, DeviceID, PackageImageBinary, ContentImageBinary;
        public TransferLock IDTransfer;
    }

    public class CreateContents
    {
        public STFSType STFSType;
        public HeaderData HeaderData = new HeaderData();
        internal List<KeyValuePair<string, DJsIO>> Files = new List<KeyValuePair<string, DJsIO>>();

        public bool AddFile(DJsIO FileIO, string Name)
        {
            if (!FileIO.Accessed) { return false; }
            Files.Add(new KeyValuePair<string, DJsIO>(Name, FileIO));
            return true;
        }
    }

    public class STFSPackage
    {
        DJsIO Output;
        MemoryStream Data = new MemoryStream();

        public bool ParseSuccess { get; private set; }

        public STFSPackage(CreateContents Contents, RSAParams Keys, DJsIO OutputIO, LogRecord Log)
        {
            Output = OutputIO;
            try
            {
                HeaderData Header = Contents.HeaderData;
                Write(Encoding.ASCII.GetBytes(Keys.Kind.ToString()));
                Number((uint)Contents.STFSType);
                Number((uint)Header.ThisType);
                Number(Header.TitleID);
                Number((uint)Header.IDTransfer);
                foreach (string Text in new string[] { Header.Title_Display, Header.Description, Header.Publisher, Header.Title_Package })
                { Counted(Encoding.UTF8.GetBytes(Text ?? "")); }
                foreach (byte[] Bytes in new byte[][] { Header.SeriesID, Header.SeasonID, Header.DeviceID, Header.PackageImageBinary, Header.ContentImageBinary })
                { Counted(Bytes ?? new byte[0]); }

                Number((uint)Contents.Files.Count);
                foreach (KeyValuePair<string, DJsIO> File in Contents.Files)
                {
                    MemoryStream FileData = new MemoryStream();
                    File.Value.Stream.Position = 0;
                    File.Value.Stream.CopyTo(FileData); //the bytes as they stand now
                    Counted(Encoding.UTF8.GetBytes(File.Key));
                    Counted(FileData.ToArray());
                }

                Output.Stream.Position = 0;
                Output.Stream.SetLength(0);
                Data.WriteTo(Output.Stream);
                Output.Stream.Flush();
                ParseSuccess = true;
            }
            catch (Exception) { ParseSuccess = false; }
        }

        void Write(byte[] Bytes) { Data.Write(Bytes, 0, Bytes.Length); }
        void Number(uint Value) { Write(new byte[] { (byte)(Value >> 24), (byte)(Value >> 16), (byte)(Value >> 8), (byte)Value }); }
        void Counted(byte[] Bytes) { Number((uint)Bytes.Length); Write(Bytes); }

        public void CloseIO() { Output.Close(); }
    }
}
