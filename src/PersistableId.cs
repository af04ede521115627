// The key a stored record is read by. Some components name it PersistableId where the rest of the
// code says Guid; it is the same type, so both names go into the same lists and dictionaries.
global using PersistableId = System.Guid;
