using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.Configuration;

using MasterService;

public partial class ResourceUpload : System.Web.UI.Page
{
  private enum eResType
  {
    kUnknown = -1
    ,kBmp = 0
    ,kJpg 
    ,kGif
    ,kSwf
    ,kFlv
  }  

  protected void Page_Load(object sender, EventArgs e)
  {        
    EventViewer eventViewer = Application["eventViewer"] as EventViewer;

    string masterResourceDir = (string)System.Web.HttpContext.Current.Application["masterResourceDir"];

    string encryptedData = Request.QueryString["encryptedData"];

    // A missing or empty parameter ends the request with an empty response.
    if (encryptedData == null || encryptedData == "")
      return;

    // Decrypt the data    
    string[] decryptedData = ((MasterService.CryptoManager)this.Application["cryptoManager"]).rsaDecrypt(encryptedData);

    // Index 0 is not read here. Fewer than four items throws IndexOutOfRangeException.
    string  userName = decryptedData[1];
    string  userPassword = decryptedData[2];
    string  fileName = decryptedData[3];
    
    if (userName == null || userPassword == null)
      return;

    // Check that the user and the password are valid.
    MasterService.DataConnection dataConnection = this.Application["dataConnection"] as MasterService.DataConnection;

    bool isPasswordValid = dataConnection.IsValidBusinessPassword(userName, userPassword);

    if (!isPasswordValid)
      return;

    // Get a reference to the Reseller
    MasterService.ResellerInfo reseller = dataConnection.GetBusinessFromUser(userName) as ResellerInfo;

    if (reseller == null)
      return;

    // Get a reference to the Post File
    if (Request.Files.Keys.Count > 0)
    {
      // Only the first posted file is stored, and any others are ignored.
      string postFileName = Request.Files.Keys[0];
      System.Web.HttpPostedFile postedFile = Request.Files.Get(postFileName);

      // Save the file, in the reseller's directory
      string resellerDir = string.Format("{0}\\Resellers\\{1}\\", masterResourceDir, reseller.BusinessId);

      if (!System.IO.Directory.Exists(resellerDir))
        System.IO.Directory.CreateDirectory(resellerDir);

      // The stored name comes from the decrypted data, not from the posted file.
      string filePath = resellerDir + fileName;

      // Comparing full paths rejects names like "..\\x.jpg" that resolve outside the reseller
      // directory.
      string fullResellerDir = System.IO.Path.GetFullPath(resellerDir);
      if (!System.IO.Path.GetFullPath(filePath).StartsWith(fullResellerDir, StringComparison.OrdinalIgnoreCase))
        return;

      // Only the resource types that GetResType knows are stored.
      if (GetResType(System.IO.Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant()) == eResType.kUnknown)
        return;

      // Check if file already exists, then remove it and overwrite with new.
      try
      {
        // A failed delete is only logged, and SaveAs still runs afterwards.
        if (System.IO.File.Exists(filePath))
        {
          System.IO.File.Delete(filePath);
        }        
      }
      catch(Exception ex)
      {
        eventViewer.log("Error:  " + ex.Message, 0);
      }      

      postedFile.SaveAs(filePath);
    }
  }

  /// <summary>
  /// Expects a lowercase extension without the dot. Anything else, including an empty string, gives
  /// kUnknown.
  /// </summary>
  eResType GetResType(string i_extension)
  {
    eResType resType = eResType.kUnknown;

    switch (i_extension)
    {
      case "bmp" :
        resType = ResourceUpload.eResType.kBmp;
        break;
      case "jpg" :
        resType = ResourceUpload.eResType.kJpg;
        break;
      case "gif" :
        resType = ResourceUpload.eResType.kGif;
        break;
      case "swf" :
        resType = ResourceUpload.eResType.kSwf;
        break;
      case "flv" :
        resType = ResourceUpload.eResType.kFlv;
        break;
    }

    return resType;

  } // eResType GetResType(i_extension)
}
