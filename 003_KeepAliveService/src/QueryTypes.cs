/*
 * Lists the view query types the keep-alive service filters on: names come case-insensitively from
 * the views setting, numbers from each retrieved view's querytype field.
 */
using System.Resources;

namespace KeepAliveService
{
    public enum QueryTypes
    {
        AddressBookFilters = 0x200,
        AdvancedSearch = 1,
        LookupView = 0x40,
        MainApplicationView = 0,
        MainApplicationViewWithoutSubject = 0x400,
        MaSearch = 0x20,
        OfflineFilters = 0x10,
        OutlookFilters = 0x100,
        QuickfindSearch = 4,
        Reporting = 8,
        SavedQueryTypeOther = 0x800,
        SmAppointmentbookView = 0x80,
        SubGrid = 2
    }
}
