namespace Parallax { }
