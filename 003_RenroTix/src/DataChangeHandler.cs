namespace RenroTix {
    public delegate void DataChangeHandler (string data);
} // END namespace RenroTix
