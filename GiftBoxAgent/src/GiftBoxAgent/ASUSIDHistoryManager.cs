/*
 * Declares a class in the GiftBoxAgent namespace, with no members.
 */
using GiftBox.Common;
using GiftBox.Core;

namespace GiftBoxAgent
{
    class ASUSIDHistoryManager
    {
    }
}
