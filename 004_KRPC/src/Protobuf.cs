namespace KRPC {
}
