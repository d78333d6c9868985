using Normevex.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Normevex.Core.Interfaces
{
    public static class ID
    {
        /// <summary>
        /// Matches by Id in any order. Only one direction is checked, so with equal counts {A, A}
        /// against {A, B} returns true. The cost grows with the product of the list sizes.
        /// </summary>
        public static bool AllMatch<T>(IEnumerable<T> one, IEnumerable<T> two) where T : Identity
        {
            var listOne = one.ToList();
            var listTwo = two.ToList();

            if(listOne.Count() != listTwo.Count())
            {
                //If the lists have different numbers of elements they cannot match
                //Therefore avoid looping over the lists for the heavier comparison
                return false;
            }

            return listOne.Count() == listTwo.Count() && listOne.All(listOneItem => listTwo.Any(listTwoItem => listTwoItem.Id == listOneItem.Id));
        }
    }
    
}
