using System;
using System.Net;
using System.IO;
using System.Windows.Forms;


namespace melvaVio
{
    class Upgrade
    {
        static string mRunDir;

        public Upgrade(string runDir)
        {
            mRunDir = runDir;

        }

        public bool downloadFile(string url, string downloadFileName, string saveFileName)
        {
            Byte[] buffer = new byte[1024];
            String dxml_url = url + downloadFileName;
            String local_xmlfile = mRunDir + saveFileName;
            //下载文件
            System.Net.HttpWebRequest xmlReq;
            System.Net.HttpWebResponse xmlResp = null;
            System.IO.Stream xmlStream;
            System.IO.Stream xmlFile = null;
            try
            {
                xmlReq = (HttpWebRequest)WebRequest.Create(dxml_url);
                xmlResp = (HttpWebResponse)xmlReq.GetResponse();
                xmlStream = xmlResp.GetResponseStream();
                xmlFile = new System.IO.FileStream(local_xmlfile, System.IO.FileMode.Create);

                int bytesRead = xmlStream.Read(buffer, 0, buffer.Length);
                while (bytesRead > 0)
                {
                    Application.DoEvents();
                    xmlFile.Write(buffer, 0, bytesRead);
                    bytesRead = xmlStream.Read(buffer, 0, buffer.Length);
                }

                xmlFile.Close();
                xmlStream.Close();
                return true;
            }
            catch
            {
                if (xmlFile != null)
                    xmlFile.Close();
                if (xmlResp != null)
                    xmlResp.Close();
                return false;
            }
        }
    }
}
