 /*
  * Wraps an account for display by copying its name and password at construction; reassigning a
  * property on either object leaves the other unchanged, though both refer to the same
  * SecureString.
  */
 using System.Security;
 using QuaneTia.Uss.AdConnectorSetupTool.Model;
 
 namespace QuaneTia.Uss.AdConnectorSetupTool.ViewModel
 {
     public class UssAccountViewModel
     {
         public UssAccountViewModel(IUssAccount ussAccount)
         {
             Name = ussAccount.Name;
             Password = ussAccount.Password;
         }
 
         public string Name { get; set; }
         public SecureString Password { get; set; }
     }
 }
