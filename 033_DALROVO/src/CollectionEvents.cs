/*
 * Declares two collection events on BaseEvent: one carrying a string, one with none.
 */
namespace DALROVO {
    public class ShowCollectionDes : BaseEvent<ShowCollectionDes, string> {
        public ShowCollectionDes() { }
    }

    public class CollectionStatusChanged : BaseEvent<CollectionStatusChanged> {
        public CollectionStatusChanged() { }
    }
}
