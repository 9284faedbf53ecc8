/* Stands in for the Windows user32.dll: the two window calls the add-in makes
   (MailItemMngr, Connect). There are no Windows windows here, so FindWindow finds none
   and SetWindowPos reports success without doing anything. */

void *FindWindow(const char *className, const char *windowText)
{
    return 0;
}

int SetWindowPos(void *hWnd, void *hWndInsertAfter, int x, int y, int cx, int cy, unsigned int flags)
{
    return 1;
}
