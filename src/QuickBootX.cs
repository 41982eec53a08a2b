using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using X360.IO;
using X360.STFS;
using X360.Other;
using System.Collections.Generic;

namespace QuickBootX
{
    /// <summary>
    /// QuickBootX.dll
    /// Version 1.0.0.0
    /// Interface to create a QuickBoot
    /// </summary>
    public class QuickBootX
    {
        // Save file variables
        CreateContents Package;
        string WorkDir = Directory.GetCurrentDirectory();
        DJsIO[] DJIO = new DJsIO[3];

        //--------------------------------------
        //              Contructor
        //--------------------------------------
        public QuickBootX()
        {
            if (!Reset()) { return; } //If base file open reset process not succesfull, then exit this class
        }

        //--------------------------------------
        //              Reset function
        //--------------------------------------
        public bool Reset()
        {
            Package = new CreateContents(); //re-init the package
            DJIO[0] = new DJsIO(WorkDir + "\\Include\\default.xex", DJFileMode.Open, EndianType.BigEndian); //load the default xex

            // The xex is added under its short file name at the package root; a failed Reset
            // leaves Package without it, and the constructor cannot report that failure to the
            // caller.
            if (!Package.AddFile(DJIO[0], DJIO[0].FileNameShort))  //add default.xex to package, if it doesnt work, give warning then close program
            { 
                MessageBox.Show("Critical error while adding default.xex to the package, close the program and try again!", "Error"); 
                // Only this stream is closed on failure; on success it stays open until
                // CreatePackage closes it.
                DJIO[0].Close(); //close the stream, since this is the first time its used and we warn the user that theres a problem, close the stream and return false to prevent further use
                return false;
            }

            return true;
        }

        //--------------------------------------
        //      Create Package functions
        //--------------------------------------
        public bool CreatePackage(string GameName, bool Demo, bool AutoMode, string saveDrive, string GameDescription)
        {
            Package.STFSType = STFSType.Type0; //Sets the STFS block type

            Package.HeaderData.Description = GameDescription; //Sets a new description
            Package.HeaderData.Title_Display = GameName; //Sets the display name for the container
            // The demo flag picks both the package type and the content subfolder, 00080000 for a
            // demo and 00007000 otherwise; both must stay in step.
            Package.HeaderData.ThisType = Demo ? PackageType.GameDemo : PackageType.GamesOnDemand; //Sets the container as a Game demo or Games on Demand

            // This TitleID also names the C0DE9999 folder in the save path below; change both
            // together.
            Package.HeaderData.TitleID = 0xC0DE9999; //Sets Game's TitleID
            Package.HeaderData.Publisher = "F586558"; //Sets the creator of this package
            Package.HeaderData.Title_Package = "QuickBoot"; //Sets the package title
            // ToHex turns 20 hex digits into 10 zero bytes; the DeviceID string gives 20 zero
            // bytes.
            Package.HeaderData.SeriesID = ToHex("00000000000000000000"); //Sets the Series ID
            Package.HeaderData.SeasonID = ToHex("00000000000000000000"); //Sets the Season ID
            Package.HeaderData.DeviceID = ToHex("0000000000000000000000000000000000000000"); //Sets the required DeviceID to none, the translation will be done by the xex
            Package.HeaderData.IDTransfer = TransferLock.AllowTransfer; //Sets the package transfer flags

            DJIO[1] = new DJsIO(WorkDir + "\\Include\\config.ini", DJFileMode.Open, EndianType.BigEndian); //Init the DJsIO class

            // config.ini is read from the working folder at this point, so UpdateConfig must run
            // before CreatePackage for the new launch path to be packed.
            if (!Package.AddFile(DJIO[1], DJIO[1].FileNameShort)) //Add the config.ini file to the root directory
            {
                MessageBox.Show("Error while adding config.ini to the package", "Error");
                DJIO[0].Close();
                DJIO[1].Close();
                // Every failure path closes the open streams before Reset, since Reset replaces
                // DJIO[0] without closing the old one.
                Reset();
                return false;
            }

            try //the save drive may be missing, read-only or full
            {
                //Safety check, remove unwanted chars, sometimes used as file creation or saving, better safe than sorry!
                if (AutoMode)
                {
                    string[] CharsToRemove = { ">", "<", "=", "?", ":", ";", "\"", "*", "+", ",", "/", "\\", "|", ".", " " };

                    foreach (string i in CharsToRemove) { GameName = GameName.Replace(i, ""); }
                
                    // GameName has already lost every space, so the later Replace(" ", "") calls
                    // change nothing; the file name is the sanitised title as is. An all-symbol title
                    // leaves an empty name, so the path ends at the folder itself.
                    if (!Directory.Exists(saveDrive + "Content\\0000000000000000\\C0DE9999\\" + (Demo ? "\\00080000\\" : "\\00007000\\")))
                    { Directory.CreateDirectory(saveDrive + "Content\\0000000000000000\\C0DE9999\\" + (Demo ? "\\00080000" : "\\00007000")); }

                    //-- Create the file System File
                    FileStream IOS = File.Open((saveDrive + "Content\\0000000000000000\\C0DE9999\\" + (Demo ? "\\00080000\\" : "\\00007000\\"))
                        + GameName.Replace(" ", ""), FileMode.Create);
                    IOS.Close();

                    //Opens the file using the DJsIO class
                    DJIO[2] = new DJsIO((saveDrive + "Content\\0000000000000000\\C0DE9999\\" +  (Demo ? "\\00080000\\" : "\\00007000\\"))
                        + GameName.Replace(" ", ""), DJFileMode.Open, EndianType.BigEndian); 
                }
                else
                {
                    string[] CharsToRemove = { ">", "<", "=", "?", ":", ";", "\"", "*", "+", ",", "/", "\\", "|", ".", " " };

                    foreach (string i in CharsToRemove) { GameName = GameName.Replace(i, ""); }

                    if (!Directory.Exists(saveDrive + "Content\\0000000000000000\\C0DE9999\\" + (Demo ? "\\00080000\\" : "\\00007000\\")))
                    { Directory.CreateDirectory(saveDrive + "Content\\0000000000000000\\C0DE9999\\" + (Demo ? "\\00080000" : "\\00007000")); }

                    //-- Create the file System File
                    FileStream IOS = File.Open((saveDrive + "Content\\0000000000000000\\C0DE9999\\" + (Demo ? "\\00080000\\" : "\\00007000\\"))
                        + GameName.Replace(" ", ""), FileMode.Create);
                    IOS.Close();

                    DJIO[2] = new DJsIO((saveDrive + "Content\\0000000000000000\\C0DE9999\\" + (Demo ? "\\00080000\\" : "\\00007000\\"))
                        + GameName.Replace(" ", ""), DJFileMode.Open, EndianType.BigEndian); 
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error"); //Show the error
                DJIO[0].Close();
                DJIO[1].Close();
                Reset();
                return false;
            }

            // Accessed is false when the freshly created file could not be opened for writing.
            if (!DJIO[2].Accessed) //Ensure the file is accesss else close the program
            { 
                DJIO[0].Close();
                DJIO[1].Close();
                DJIO[2].Close();
                Reset();
                return false;
            }

            LogRecord _Logger = new LogRecord(); //Logger
            RSAParams RSAKeys = new RSAParams(StrongSigned.LIVE); //Loads the LIVE keys

            //Create the package
            STFSPackage _Package = new STFSPackage(Package, RSAKeys, DJIO[2], _Logger);
            // A parse failure leaves a partly written file on the drive; only the streams are
            // closed.
            if (!_Package.ParseSuccess)
            {
                MessageBox.Show("Error creating package");
                _Package.CloseIO();
                DJIO[0].Close();
                DJIO[1].Close();
                DJIO[2].Close();
                Reset();
                return false;
            }

            //Close the Streams
            _Package.CloseIO(); //Close package
            DJIO[0].Close(); //Close XeXex stream
            DJIO[1].Close(); //Close Config.ini stream
            DJIO[2].Close(); //Close System File stream
            // Reset reopens default.xex and builds a fresh CreateContents, so header fields, the
            // image and added files never carry over to the next package.
            Reset();

            return true; //Success
        }

        public bool UpdateImage(Image InputImage)
        {
            byte[] ImageData = null; //Create a byte array object

            try
            {
                MemoryStream ms = new MemoryStream(); //Convert the Memory image to an MemoryStream object
                // Saving as PNG means any input format ends up stored as PNG bytes; a disposed or
                // invalid image throws here and is reported.
                InputImage.Save(ms, System.Drawing.Imaging.ImageFormat.Png); //Save container image as a Memory Stream Obj
                ImageData = ms.ToArray(); //Convert MemoryStream to a byte array
                ms.Dispose(); //Dispose the MemoryStream as its no longer needed
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message); //Show the error
                return false; //return false
            }

            Package.HeaderData.PackageImageBinary = ImageData; //Set the package to the new image
            // Package and content images share one byte array, so both show the same icon.
            Package.HeaderData.ContentImageBinary = ImageData; //Set the content to the same image
            return true; //Sucess
        }

        public bool UpdateConfig(string Path, string File)
        {
            // The writer is created outside the try, so a failure to open config.ini is not caught
            // here; the file is overwritten, not appended.
            StreamWriter Writer = new StreamWriter(WorkDir + "\\Include\\config.ini");
            try
            {
                // Path and File are joined with no separator, so Path must end with its own
                // separator.
                Writer.WriteLine(Path + File);//Write Content
                Writer.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);//Show the error
                return false; //return false
            }
            return true;//Success
        }

        //--------------------------------------
        //      Other functions
        //--------------------------------------
        private byte[] ToHex(string In)
        {
            // An odd length gets one leading zero, for example "ABC" becomes "0ABC" and yields
            // bytes 0x0A, 0xBC.
            for (int i = 0; i < In.Length % 2; i++) { In = "0" + In; } //insert zero padding if string len not divisible by 2
            List<byte> Data = new List<byte>(); //create the list for the byte data

            // A non-hex pair makes Convert.ToByte throw FormatException; an empty string returns
            // an empty array.
            for (int i = 0; i < In.Length / 2; i++) { Data.Add(Convert.ToByte(In.Substring(i * 2, 2), 16)); } //convert each 2 chars to a byte in the list
            return Data.ToArray(); //return the byte array data
        }
    }
}
