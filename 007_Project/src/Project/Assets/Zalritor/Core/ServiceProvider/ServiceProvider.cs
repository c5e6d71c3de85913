// The namespace ISocialProvider.cs names in a using line; none of its types is used yet.
namespace Zalritor.Core.ServiceProvider
{
}
