/*
 * Declares an empty public class in the core namespace, with no members.
 */
using System.Windows;

namespace ElteVo.Core
{
    public class Class1
    {
    }
}
