/*
 * A SOAP web service that stores uploaded byte arrays as files in one folder, lists them as URLs,
 * deletes them, or picks one at random. Each method first compares the given secret with the
 * "UploadSecret" app setting and, if they differ, returns an error text rather than throwing.
 * Files live under the server-mapped "DroppedPath" setting, and names handed back are prefixed
 * with the "DroppedURL" setting. CheckFileName and DropFile use the same renaming rule, so a
 * caller can learn in advance which name a new upload will get.
 */
using System;
using System.Web;
using System.Web.Services;
using System.IO;
using System.Collections.Generic;

namespace DropBoxService
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Dropbox : System.Web.Services.WebService
    {
        [WebMethod]
        public string CheckFileName(string FileName, string UploadSecret)
        {
            if (UploadSecret != System.Configuration.ConfigurationSettings.AppSettings["UploadSecret"])
            {
                return "UploadSecret wrong!";
            }
            else
            {
                string Filename = FileName;
                int i = 1;

                // Tries the plain name, then "1_name", "2_name" and so on until no file exists.
                // For example, with report.txt and 1_report.txt present, the result is
                // 2_report.txt. The prefix is always put on the original name, not stacked.
                while (File.Exists(Server.MapPath(System.Configuration.ConfigurationSettings.AppSettings["DroppedPath"] + Filename)))
                {
                    Filename = i + "_" + FileName;
                    ++i;
                }
                return Filename;
            }
        }

        [WebMethod]
        public string DropFile(byte[] Data, string FileName, Boolean Append, string UploadSecret)
        {
            if (UploadSecret != System.Configuration.ConfigurationSettings.AppSettings["UploadSecret"])
            {
                return "UploadSecret wrong!";
            }
            else
            {
                string Filename = FileName;
                int i = 1;
                try
                {
                    // Rejects names with a folder part, such as sub/a.txt, whose GetFileName is
                    // only a.txt. The catch below turns the exception message into the return
                    // value.
                    if (Path.GetFileName(FileName) != FileName)
                        throw new ArgumentException("FileName must not contain a folder");
                    while (File.Exists(Server.MapPath(System.Configuration.ConfigurationSettings.AppSettings["DroppedPath"] + Filename)))
                    {
                        Filename = i + "_" + FileName;
                        ++i;
                    }
                    MemoryStream ms = new MemoryStream(Data);
                    FileStream f;
                    // CreateNew throws if the chosen name was taken after the existence loop, and
                    // that message is returned too.
                    if (!Append)
                    {
                        f = new FileStream(Server.MapPath(System.Configuration.ConfigurationSettings.AppSettings["DroppedPath"] + Filename), FileMode.CreateNew);
                    }
                    else
                    {
                        f = new FileStream(Server.MapPath(System.Configuration.ConfigurationSettings.AppSettings["DroppedPath"] + FileName), FileMode.Append);
                    }
                    using (f)
                    {
                        ms.WriteTo(f);
                    }
                    ms.Close();
                }
                catch (Exception exp)
                {
                    return exp.Message;
                }
                // The URL names the file really written: the original name when appending,
                // otherwise the possibly prefixed one. UrlPathEncode escapes characters such as
                // spaces.
                if (Append)
                    return System.Configuration.ConfigurationSettings.AppSettings["DroppedURL"] + HttpUtility.UrlPathEncode(FileName);
                else
                    return System.Configuration.ConfigurationSettings.AppSettings["DroppedURL"] + HttpUtility.UrlPathEncode(Filename);

            }
        }

        [WebMethod]
        public string[] ListDroppedFiles(string UploadSecret)
        {
            if (UploadSecret != System.Configuration.ConfigurationSettings.AppSettings["UploadSecret"])
            {
                string[] retVal = { "UploadSecret wrong!" };
                return retVal;
            }
            else
            {
                string[] filePaths = Directory.GetFiles(Server.MapPath(System.Configuration.ConfigurationSettings.AppSettings["DroppedPath"]));
                List<string> FNames = new List<string>();
                foreach (string fPath in filePaths)
                {
                    // Removes everything up to the last directory separator, leaving only the file
                    // name to append to the URL base.
                    FNames.Add(System.Configuration.ConfigurationSettings.AppSettings["DroppedURL"] + fPath.Remove(0, fPath.LastIndexOf(Path.DirectorySeparatorChar) + 1));
                }
                return FNames.ToArray();
            }
        }

        [WebMethod]
        public string[] DeleteFile(string FileName, string UploadSecret)
        {
            if (UploadSecret != System.Configuration.ConfigurationSettings.AppSettings["UploadSecret"])
            {
                string[] retVal = { "UploadSecret wrong!" };
                return retVal;
            }
            else
            {
                // Deletes only a bare name that exists. A name with a folder part is not deleted,
                // but it is still checked below.
                if (Path.GetFileName(FileName) == FileName && File.Exists(Server.MapPath(System.Configuration.ConfigurationSettings.AppSettings["DroppedPath"]) + FileName))
                {
                    File.Delete(Server.MapPath(System.Configuration.ConfigurationSettings.AppSettings["DroppedPath"]) + FileName);
                }
                // The result is either a one-element error array or, on success, the refreshed URL
                // listing.
                if (File.Exists(Server.MapPath(System.Configuration.ConfigurationSettings.AppSettings["DroppedPath"]) + FileName))
                {
                    string[] retVal = { "File could not be deleted" };
                    return retVal;
                }
                else
                    return ListDroppedFiles(UploadSecret);

            }
        }

        [WebMethod]
        public string GetRandomFilename(string UploadSecret)
        {
            if (UploadSecret != System.Configuration.ConfigurationSettings.AppSettings["UploadSecret"])
            {
                return "UploadSecret wrong!";
            }
            else
            {
                string[] filePaths = Directory.GetFiles(Server.MapPath(System.Configuration.ConfigurationSettings.AppSettings["DroppedPath"]));
                // An empty folder yields an empty string instead of a URL.
                if (filePaths.Length == 0)
                    return "";
                Random rd = new Random();
                // Next(n) returns a value from 0 to n-1, so it is always a valid index into
                // filePaths.
                int num = rd.Next(filePaths.Length);
                return System.Configuration.ConfigurationSettings.AppSettings["DroppedURL"] + filePaths[num].Remove(0, filePaths[num].LastIndexOf(Path.DirectorySeparatorChar) + 1);
            }
        }

    }
}
