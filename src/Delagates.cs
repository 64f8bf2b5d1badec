/*
 * Declares the delegate types that the calculation classes take in their constructors to reach
 * outside operations, such as creating an item as an admin user, fetching a full template and
 * filling bookmarks in an expression.
 */
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Templates;
using System.Collections.Generic;

namespace SelraNia.Server.Calculations
{
    public delegate Item CreateItemAsAdmin(long userID, Item item);

    public delegate string GetCalculatedValueFromExitPoint(long delegateID, long fieldID, Item item, string formula);

    public delegate List<IDNameItem> GetCcUsers(List<long> ids);

    public delegate FullTemplate GetFullTemplate(long delegateID, long templateID);

    public delegate List<IDNameItemWithStatus> GetToUsers(List<long> ids);

    /// <summary>
    /// LinkedFieldsLogic calls this with a null parent item and replaceDocID set to true when it
    /// builds link captions.
    /// </summary>
    public delegate string ReplaceBookmarkValues(string expression, Item item, Item parentItem, bool replaceDocID = false);

    public delegate string StripHtml(string html);
}
