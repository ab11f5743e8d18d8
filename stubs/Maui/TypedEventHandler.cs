// Stand-in for Windows.Foundation.TypedEventHandler (the Windows SDK projection is not served for this machine).
namespace Windows.Foundation;

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
