/* Stands in for the gateway vendor's TMAddressBook32.dll (its MAPI address-book provider).
   There is no MAPI provider here, so MapiInstallProvider fails: it returns 0x80004005 (E_FAIL).
   The add-in only logs the value. */

int MapiInstallProvider(void)
{
    return (int)0x80004005;
}
