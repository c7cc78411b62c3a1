/*
 * Uploads this month's report to an FTP server. FtpSend covers the first day of the month through
 * today. It builds the data either as XML from HttpServer, with photos, or as an xlsx stream from
 * StaticVoids.SaveReport. It names the file by date, device name and RNDID and writes it with one
 * FTP upload request. Any failure is logged with the destination path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Data;
using System.Net;

namespace WorkTime
{ 
    public static class FTPSender
    {
        /// <summary>
        /// Kept in a field so the catch block can log the target path; if the failure comes before
        /// it is rebuilt, it still holds the previous call's path.
        /// </summary>
        private static string destinationFile;
        internal static void FtpSend()
        {
            try
            {
                //стягиваем данные из настроек и объявляем переменные
                String UserName = App.FTPuser;
                String password = App.FTPpassword;
                // Subtracting Day-1 gives the first of the month: on the 17th it goes back 16 days
                // to the 1st.
                DateTime start_date = DateTime.Today.AddDays(-(DateTime.Today.Day - 1));
                DateTime end_date = DateTime.Today;
                MemoryStream stream = null;
                string FileName = "";
                if (App.FTPXMLFormat)
                { 
                    // Sets a shared flag on HttpServer before MakeReport so the report includes
                    // photos; it is not reset afterwards.
                    HttpServer.WithPhoto = true;
                    DataTable dt = HttpServer.MakeReport(start_date, end_date);
                    String xml = HttpServer.DataTableToXML(dt);
                    byte[] byteArray = Encoding.UTF8.GetBytes(xml);
                    stream = new MemoryStream(byteArray);
                    if(stream == null) { return; }
                    string dt_value = DateTime.Now.ToString("MM.yyyy");
                    // With NewDayFileFTP each day gets its own file with a dd.MM.yyyy prefix;
                    // otherwise the month's file (MM.yyyy) is uploaded again under the same name.
                    if (App.NewDayFileFTP)
                    {
                        FileName = DateTime.Now.ToString("dd.MM.yyyy") + "_" + App.DeviceName + "_" + App.RNDID.ToString()+ ".xml"; 
                    }
                    else
                    {
                        FileName = dt_value + "_" + App.DeviceName + "_" + App.RNDID.ToString() + ".xml";
                    }
                }
                else
                { 
                    stream = StaticVoids.SaveReport(start_date, end_date, false, "REPORT_PASSWORD");
                    // A null report means there is no data, so nothing is uploaded.
                    if (stream == null) { return; }
                    string dt_value = DateTime.Now.ToString("MM.yyyy");
                    if (App.NewDayFileFTP)
                    {
                        FileName = DateTime.Now.ToString("dd.MM.yyyy") + "_" + App.DeviceName + "_" + App.RNDID.ToString() + ".xlsx"; 
                    }
                    else
                    {
                        FileName = dt_value + "_" + App.DeviceName + "_" + App.RNDID.ToString() + ".xlsx";
                    }
                }
                // собираем путь назначения
                destinationFile = "ftp://" + App.FTPaddress + "/" + FileName;
                // '#' is percent-encoded so it is not read as a URI fragment, and backslashes
                // become forward slashes.
                destinationFile = destinationFile.Replace("#", "%23").Replace("\\", "/");
                //создаем запрос на пересылку
                WebRequest req = WebRequest.Create(destinationFile);
                req.Method = WebRequestMethods.Ftp.UploadFile;

                req.Credentials = new NetworkCredential(UserName, password);
                using (Stream fileStream = req.GetRequestStream())
                {
                    stream.CopyTo(fileStream);
                }
                // Getting the response completes the upload; it is closed right away.
                req.GetResponse().Close();

            }

            catch (Exception ex){StaticVoids.SaveLog("Error sending to FTP (" + destinationFile + "): " + ex.Message.Trim().Replace("\r\n", " "));}

        }
    }
}
