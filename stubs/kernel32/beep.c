/* Stand-in for Beep from Windows' kernel32.dll, which ORSFDataSource.HandleSystemAlert calls
   before it shows the alert box. This host has no kernel32.dll; the stand-in makes no sound
   and reports success, so the alert box is shown. */

int Beep(unsigned int freq, unsigned int duration)
{
    (void)freq;
    (void)duration;
    return 1;
}
