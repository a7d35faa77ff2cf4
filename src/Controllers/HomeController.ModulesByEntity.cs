using braneTra.Common;
using braneTra.GCE.Model;
using braneTra.Web.Models;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace braneTra.Web.Controllers
{
    public partial class HomeController : Controller
    {
        /// <summary>
        /// Gets modules name if the entity is enabled. Otherwise, it returns the availableModule.
        /// </summary>
        /// <remarks>
        /// This code removes the modules defined into a list if neccessary. e. g. remove 'Accounts Receivable' model if 'Customer' is disabled.
        /// </remarks>
        /// <param name="availableModules">
        /// Module Names
        /// </param>
        /// <param name="roleId">
        /// A role controls what entities are available to users.
        /// </param>
        /// <returns>
        /// Returns module names.
        /// </returns>
        private async Task<IEnumerable<string>> GetModulesFilteredByEntity(IEnumerable<string> availableModules, int roleId)
        {
            // Only the first entity linked to the role is read; types of any other linked entity
            // are ignored.
            var parent = await _db.GetQuery<tblEMEntityToRole>().FirstOrDefaultAsync(x => x.intEntityRoleId == roleId);
            if (parent != null)
            {
                var entityTypes = await _db.GetQuery<tblEMEntityType>().Where(x => x.intEntityId == parent.intEntityId).ToListAsync();
                if (entityTypes.Count() > 0)
                {
                    var customerEnabled = false;
                    var vendorEnabled = false;
                    var salesEnabled = false;
                    var allEnabled = false;
                    foreach (var item in entityTypes)
                    {
                        // Type names match case-insensitively; any type other than these three is
                        // ignored.
                        if (item.strType.ToLower() == "customer")
                        {
                            customerEnabled = true;
                        }
                        else if (item.strType.ToLower() == "vendor")
                        {
                            vendorEnabled = true;
                        }
                        else if (item.strType.ToLower() == "salesperson")
                        {
                            salesEnabled = true;
                        }

                        // The flags only ever turn on, so once all three are seen this stays true
                        // for the rest of the loop.
                        if (customerEnabled && vendorEnabled && salesEnabled)
                        {
                            allEnabled = true;
                        }
                    }

                    // With all three types present, nothing is removed and the original sequence
                    // is returned as is.
                    if (!allEnabled)
                    {
                        // Copy into a new list so the removals never change the caller's sequence.
                        var mods = availableModules.ToList();
                        if (!customerEnabled)
                        {
                            // List.Remove drops only the first exact, case-sensitive match, so a
                            // duplicate or differently cased module name stays in the list.
                            mods.Remove("Accounts Receivable");
                        }
                        if (!vendorEnabled)
                        {
                            mods.Remove("Accounts Payable");
                        }
                        if (!salesEnabled)
                        {
                            mods.Remove("CRM");
                        }

                        return mods;
                    }
                }
            }

            // A role with no linked entity, or an entity with no types, keeps every module.
            return availableModules;
        }
    }
}
