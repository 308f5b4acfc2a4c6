/*
 * Stand-in for the user32 message-queue calls that CyreZo makes, for an OS that isn't Windows.
 * Nothing here has a window, so the queue is always empty.
 */
typedef struct MSG MSG;

int PeekMessage(MSG *message, int window, int filterMin, int filterMax, int remove)
{
	return 0;
}

int TranslateMessage(MSG *message)
{
	return 0;
}

int DispatchMessage(MSG *message)
{
	return 0;
}
