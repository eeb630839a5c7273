/*
 * Every Instance read returns a brand-new object, so no two callers ever share one.
 */
using System;

class FakeLocker
{
    private FakeLocker()
    {

    }

    public static Object Instance
    {
        get
        {
            return new Object();
        }
    }
};
