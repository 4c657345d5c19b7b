 /*
  * Declares a store of accounts that finds and deletes them by name and adds or updates them
  * whole, with AddOrUpdate returning a bool.
  */
 using System.Collections.Generic;
 
 namespace QuaneTia.Uss.AdConnectorSetupTool.Model
 {
     /// <summary>
     /// Storage of USS accounts
     /// </summary>
     public interface IUssAccountStorage
     {
         IEnumerable<IUssAccount> GetAll();
         bool Exists(string accountName);
         void Delete(string accountName);
         bool AddOrUpdate(IUssAccount ussAccount);
         int Count { get; }
     }
 }
