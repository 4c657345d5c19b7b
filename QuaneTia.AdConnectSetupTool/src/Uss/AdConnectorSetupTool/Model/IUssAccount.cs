 /*
  * Describes an account as a name, a SecureString password and an optional numeric identifier.
  */
 using System.Security;
 
 namespace QuaneTia.Uss.AdConnectorSetupTool.Model
 {
     public interface IUssAccount
     {
         string Name { get; set; }
         SecureString Password { get; set; }
         long? AccountId { get; set; }
     }
 }
