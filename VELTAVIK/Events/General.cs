/*
 * One recorded event: its name, JSON parameter string and encode time. The empty constructor
 * allows JSON deserialization.
 */
using System;
using LitJson;

namespace VELTAVIK
{
	namespace Events
	{
		internal class General
		{
			public string Value;
			public Int64 EncodeTime;
			public string Name;
			
			public General()
			{
				
			}
			public General(string n, string v, Int64 time)
			{
				Name = n;
				Value = v;
				EncodeTime = time;
			}
		}
	}
}
