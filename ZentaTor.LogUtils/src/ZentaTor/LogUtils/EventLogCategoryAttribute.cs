/*
 * A marker attribute; LogUtils reads categories only from Int16 enums that carry it.
 */
using System;

namespace ZentaTor.LogUtils
{
    public class EventLogCategoryAttribute
        : Attribute
    {
        public EventLogCategoryAttribute()
        { }
    }
}
