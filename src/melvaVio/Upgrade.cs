/*
 * Downloads a file over HTTP in 1024-byte chunks into a file under the run directory and reports
 * success as a bool.
 */
using System;
using System.Net;
using System.IO;
using System.Windows.Forms;


namespace melvaVio
{
    class Upgrade
    {
        /// <summary>
        /// Static, so each new Upgrade instance changes the directory used by all instances.
        /// </summary>
        static string mRunDir;

        public Upgrade(string runDir)
        {
            mRunDir = runDir;

        }

        public bool downloadFile(string url, string downloadFileName, string saveFileName)
        {
            Byte[] buffer = new byte[1024];
            // Plain concatenation: url and mRunDir must already end with their separators.
            String downloadUrl = url + downloadFileName;
            String localFile = mRunDir + saveFileName;
            //下载文件
            System.Net.HttpWebRequest request;
            System.Net.HttpWebResponse response = null;
            System.IO.Stream responseStream;
            System.IO.Stream fileStream = null;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(downloadUrl);
                response = (HttpWebResponse)request.GetResponse();
                responseStream = response.GetResponseStream();
                // FileMode.Create overwrites any existing file at that path.
                fileStream = new System.IO.FileStream(localFile, System.IO.FileMode.Create);

                int bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                while (bytesRead > 0)
                {
                    // Processes pending window messages between chunks so a form stays responsive
                    // during the download.
                    Application.DoEvents();
                    fileStream.Write(buffer, 0, bytesRead);
                    bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                }

                fileStream.Close();
                responseStream.Close();
                return true;
            }
            catch
            {
                // Both streams may still be null if the request failed before they were opened.
                if (fileStream != null)
                    fileStream.Close();
                if (response != null)
                    response.Close();
                return false;
            }
        }
    }
}
