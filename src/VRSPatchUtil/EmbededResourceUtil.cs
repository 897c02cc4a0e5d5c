/*
 * Copies a resource embedded in the running assembly out to a file, replacing any existing file
 * even when it is read-only.
 */
using System.IO;
using System.Reflection;

namespace VRSPatchUtil
{
    class EmbededResourceUtil
    {
        #region Constructor

        public EmbededResourceUtil()
        {
        }

        #endregion

        #region Public methods

        public bool ExtractEmbededResource(string strResourceName, string strDestinationDir)
        {
            // copies the embedded resource file to the strDestinationDir.
            // strResourceName: file name in strDestinationDir after copy
            Assembly asm = Assembly.GetExecutingAssembly();
            // Resources are looked up under the VRSPatchUtil. prefix, so Setup.ini is read from
            // VRSPatchUtil.Setup.ini. A missing resource returns false before the destination is
            // touched.
            string strManifestName = string.Format("VRSPatchUtil.{0}", strResourceName);
            string strFilePath = Path.Combine(strDestinationDir, strResourceName);
            Stream oSrcStream = asm.GetManifestResourceStream(strManifestName);
            if (oSrcStream == null)
                return false;

            if (File.Exists(strFilePath))
            {
                // The read-only flag is cleared first because File.Delete refuses read-only files.
                SetFileWritable(strFilePath);
                File.Delete(strFilePath);
            }
            using (BinaryWriter oWriter = new BinaryWriter(new FileStream(strFilePath, FileMode.Create)))
            {
                using (BinaryReader oReader = new BinaryReader(oSrcStream))
                {
                    // Copies in 102400-byte (100 KB) chunks until Read returns 0; each write
                    // covers only the nRead bytes actually read.
                    byte[] rgBuff = new byte[102400];
                    int nRead;
                    while ((nRead = oReader.Read(rgBuff, 0, rgBuff.Length)) > 0)
                    {
                        oWriter.Write(rgBuff, 0, nRead);
                    }
                }
            }

            return File.Exists(strFilePath);
        }

        #endregion

        #region Private methods

        private void SetFileWritable(string strFileName)
        {
            if (File.Exists(strFileName))
            {
                FileAttributes oAttr = FileAttributes.Normal;
                oAttr = File.GetAttributes(strFileName);
                // Clears only the ReadOnly bit and keeps every other attribute.
                oAttr = oAttr & ~FileAttributes.ReadOnly;
                File.SetAttributes(strFileName, oAttr);
            }
        }
        #endregion
    }
}
