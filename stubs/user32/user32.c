/* Stand-in for the one Windows call the add-in makes (user32.dll's SetProcessDPIAware).
   DPI awareness is a Windows matter; here it only reports success. Built into libuser32.so
   beside the add-in, where Mono resolves "user32.dll" to it. */
int SetProcessDPIAware(void)
{
	return 1;
}
