/*
 * Every Instance read returns the same object, created once at type initialization, so all callers
 * share it.
 */
using System;

class LibraryLocker
{
    private LibraryLocker()
    {

    }

    private static Object ms_instance = new Object();

    public static Object Instance
    {
        get
        {
            return ms_instance;
        }
    }
};
