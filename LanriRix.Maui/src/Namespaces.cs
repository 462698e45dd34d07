// Namespaces the files import that hold none of the types this build uses; declared so their
// using directives resolve.
namespace LanriRix.Core { }
namespace Leggio.Maui.Platforms.Windows { }
namespace Leggio.Documents.Speech { }
