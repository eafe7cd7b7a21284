#!/bin/sh
# Stand-in for the installer program the updater starts (UiPath.Connected.Installer.Cli, a host program): it logs
# its arguments to $HOME/installer-cli.log and exits with the installer's success code, or with the code written in
# $HOME/installer-cli.exit (for example 14, "update ready", to stage an update).
echo "$*" >> "${HOME:-/tmp}/installer-cli.log"
[ -f "${HOME:-/tmp}/installer-cli.exit" ] && exit "$(cat "${HOME:-/tmp}/installer-cli.exit")"
exit 0
