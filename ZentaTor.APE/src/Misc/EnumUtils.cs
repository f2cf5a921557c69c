using System;


namespace ZentaTor.APE.Misc
{
	/// <summary>
	/// Helpers for working with <c>Enum</c>s.
	/// </summary>
	public static class EnumUtils
	{
		/// <summary>
		/// Finds the shortest abbreviation of a given value belonging to a given enum.
		/// </summary>
		/// <param name="enumType">The enum the given value belongs too.</param>
		/// <param name="value">The value which abbreviation to find.</param>
		/// <returns>An abbreviation (a string which is a beginning of a name) of a given value.</returns>
		/// <remarks>
		/// If there is more than one value with a given abbreviation, an abbreviation consisting of the whole name is returned.
		/// </remarks>
		public static String GetAbbreviation(Type enumType, Object value)
		{
			// Get the name of the enum value
			String name             = Enum.GetName(enumType, value);
			// Get all names of the enum
            String[] all_names      = Enum.GetNames(enumType);

            // Starts empty so the loop appends one character per pass; the result is the shortest
            // prefix matched by exactly one name.
            String abbreviation     = "";
            
			for (int i = 0; i < name.Length; i++) {
				// Get the i'th character of name and add it to the abbreviation being built
				abbreviation        += name[i];
				// If there is now only one name which begins with the current abbreviation, then it is the shortest one. Exit the loop;
				// otherwise, add another character to the abbreviation.
				int matching_names  = 0;
				foreach (String n in all_names) {
					// Matching ignores case, so names differing only in case never get a unique
					// prefix and yield the whole name.
					if (n.StartsWith(abbreviation, true, null)) matching_names++;
				}
				// If no prefix is unique, for example "Ab" when "Abc" also exists, the loop runs
				// out and the whole name is returned.
				if (matching_names == 1) break;
			}
			return abbreviation;
		}


        /// <summary>
        /// Finds an enum value by its abbreviation.
        /// </summary>
        /// <param name="enumType">The enum the seeked value belongs too.</param>
        /// <param name="abbreviation">The abbreviation (a string which is a beginning of a name).</param>
        /// <returns>A fitting value (the first one that was found).</returns>
        public static Object GetEnumByAbbreviation(Type enumType, String abbreviation) 
        {
            // Get all names of the enum
            String[] all_names = Enum.GetNames(enumType);

            //Find the name starting with the given abbreviation and return the corresponding value
            foreach (String n in all_names) 
            {
				// Case-insensitive prefix test; the first name in declaration order that matches
				// wins, so an ambiguous abbreviation returns the earliest value.
				if (!n.StartsWith(abbreviation, true, null)) continue;

                return Enum.Parse(enumType, n, true);
            }
            // Reached when no name starts with the abbreviation; the abbreviation is passed as the
            // parameter-name argument.
            throw new ArgumentException("Getting value of enum by abbreviation fails.", abbreviation);
        }


	}
}
