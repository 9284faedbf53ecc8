/* Stands in for the gateway vendor's TMAddressBook32.dll (its MAPI address-book provider).
   MapiInstallProvider returns 0: the provider counts as installed. */

int MapiInstallProvider(void)
{
    return 0;
}
