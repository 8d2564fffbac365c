/*
 * Carries the string settings read from WebScript.xml, one public field per child element of a
 * WebScript root. XmlSerializer fills each field from the element with the same name and leaves a
 * field null when its element is absent. Values that look numeric, such as TrackingNumberLength,
 * stay strings.
 */
namespace WebEcs
{
    using System;
    using System.IO;
    using System.Xml.Serialization;

    public class WebScript
    {
        public string Url;
        public string TestingUrl;
        public string NameEditbox;
        public string PasswordEditBox;
        public string LoginButton;
        public string ValidationError;
        public string InvalidUsername;
        public string PasswordBlank;
        public string PasswordExpired;
        public string NewPasswordEditBox;
        public string NewPasswordConfirmEditBox;
        public string SecurityResponse1EditBox;
        public string SecurityResponse2EditBox;
        public string NewPasswordPrefix;
        public string SecurityResponse1;
        public string SecurityResponse2;
        public string UpdateButton;
        public string UploadLink;
        public string UploadEditboxName;
        public string UploadButton;
        public string TrackingString;
        public string TrackingNumberLength;
        public string DownloadLink;
        public string FileStatusDrop;
        public string FileStatusDefault;
        public string FileMaxDrop;
        public string FileMaxDefault;
        public string SearchButtonName;
        public string ZipLabel;
        public string UploadDirectory;
        public string DownloadDirectory;

        /// <summary>
        /// Reads WebScript.xml from the executable's folder, not the working folder, so a copied
        /// program uses the script beside it. A missing file or invalid XML throws.
        /// </summary>
        public static WebScript Load()
        {
            using (StreamReader reader = new StreamReader(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebScript.xml")))
            {
                return (WebScript) new XmlSerializer(typeof(WebScript)).Deserialize(reader);
            }
        }
    }
}
