/*
 * Document view model for the community board, passing fixed names to the DocumentVM base; its
 * Close override does nothing.
 */
using System.Text.Json;
using PELRELOR.ViewModel.Properties;
using PELRELOR.Contracts.UI;

namespace PELRELOR.ViewModel.DocumentViewModel;


public class CommunityBoardVM : DocumentVM
{
    public CommunityBoardVM() : base("Community Board", "Community Board", "CommunityBoard")
    {
    }

    protected override void Close() {}
}
