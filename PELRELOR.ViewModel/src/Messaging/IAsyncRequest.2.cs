using System.Threading.Tasks;

namespace PELRELOR.ViewModel.Messaging;
